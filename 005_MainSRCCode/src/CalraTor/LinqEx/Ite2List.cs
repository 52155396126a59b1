using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CalraTor {
  /// <summary>
  /// An enhanced version of the List(of t) type.
  /// </summary>
  /// <typeparam name="t"></typeparam>
  public class Ite2List<t>:List<t>{
    /// <summary>
    /// Gets or sets an item by an index which is of this item's name.
    /// <example>
    /// iTe2SmsApp.ConnectButtonFontColor["Brushes_Yellow"].Color
    /// </example>
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public new t this[string index] {
      // Linear scan that returns the first item whose Name text equals index; an empty list or no
      // match yields default(t).
      get {
        t result = default(t);
        if (this.Count() == 0) return result;
        // The member kind comes from the declared type t, while values are read through each
        // item's runtime type.
        MemberInfo[] members = typeof(t).GetMember("Name");// "Name has been check in the FieldsInAList class
        bool isProp = false;
        if (members[0].MemberType == MemberTypes.Property) isProp = true;
        foreach (t item in this) {
          string nameprop = isProp ? item.GetType().GetProperty("Name").GetValue(item).ToString()
                              : item.GetType().GetField("Name").GetValue(item).ToString();
          if (nameprop == index) return item;
        }
        return result;
      }
      // Replaces the first item whose Name matches; a name not in the list throws instead of
      // adding a new item.
      set {
        MemberInfo[] members = typeof(t).GetMember("Name");// "Name has been check in the FieldsInAList class
        bool isProp = false;
        if (members[0].MemberType == MemberTypes.Property) isProp = true;
        for (int ii = 0; ii < this.Count(); ii++) {
          t item = base[ii];
          string name = isProp ? item.GetType().GetProperty("Name").GetValue(item).ToString()
                              : typeof(t).GetField("Name").GetValue(item).ToString();
                              
          if (name == index) {            
            base[ii]= value;
            return;
          }
        }
        throw new Exception("Invalid Type.");
      }
    }
  }
}
