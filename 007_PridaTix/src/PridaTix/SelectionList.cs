/*
 * Wraps plain values as checkable items for binding. SelectionList builds one unselected
 * SelectionItem per element, the UI toggles IsSelected, and GetSelection projects the checked
 * items. Week supplies the seven days.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace PridaTix
{
    /// <summary>Items with a check box each (BackupSet's week days).</summary>
    public class SelectionList<T> : ObservableCollection<SelectionItem<T>>
    {
        public SelectionList(IEnumerable<T> elements) : base(elements.Select(e => new SelectionItem<T>(e))) { }

        /// <summary>
        /// The query is lazy, so it reflects the check boxes at enumeration time; with Sunday and
        /// Wednesday checked, o =&gt; o.Element.Id yields 0 then 3.
        /// </summary>
        public IEnumerable<TResult> GetSelection<TResult>(Func<SelectionItem<T>, TResult> selector)
        {
            return this.Where(o => o.IsSelected).Select(selector);
        }
    }

    public class SelectionItem<T> : INotifyPropertyChanged
    {
        private bool isSelected;

        public SelectionItem(T element) { Element = element; }

        public T Element { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                // Raises the event on every set, even when the value did not change.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>A day of the week: Id 0 = Sunday ... 6 = Saturday, as a weekly task's ScheduleParam holds it.</summary>
    public class Week
    {
        public int Id { get; set; }
        public string WeekName { get; set; }

        public static List<Week> GetData()
        {
            // Id comes from the character's position in the string, giving 0 through 6 in order.
            return "日一二三四五六".Select((c, i) => new Week { Id = i, WeekName = "星期" + c }).ToList();
        }
    }
}
