using System.Reflection;

namespace CalraTor {
  /// <summary>
  /// Defines a list based container class which stores all T type field of a derived class in itself.
  /// And then all items can be access by the index of the field's name
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// 
  /// <example>
  /// this.ComboBoxBorderBrush["adfsd"].Background
  /// </example>
  public abstract class FieldsInAList<T> {

    Ite2List<T> items;
    public Ite2List<T> Items { get { return items; } }

    /// <summary>
    /// Gets or sets all T type field.
    /// </summary>
    /// <returns>All T type field.</returns>
    public virtual Ite2List<T> GetAllFields() {
      // items is replaced when null or already filled, so repeated calls rebuild the list instead
      // of appending the same fields again; an existing empty list is reused.
      if (items == null || items.Count != 0) items = new Ite2List<T>();
      foreach (FieldInfo field in this.GetType().GetFields()) {
        // Types are matched by short name only, so a field whose type has the same name in another
        // namespace is collected too.
        if (field.FieldType.Name == typeof(T).Name) {
          T ite2Type = (T)field.GetValue(this);
          items.Add(ite2Type);
          //regardless the Name must be one of the members of T
          NameOfItem(ite2Type, field.Name);
        }
      }
      return items;
    }

    /// <summary>
    /// Name the item in the list as this field's name.
    /// </summary>
    /// <param name="ite2Type"></param>
    public void NameOfItem(object ite2Type, string name) {
      // Each collected item's type must expose a public member called "Name"; members[0] decides
      // whether it is written as a property or a field.
      MemberInfo[] members = ite2Type.GetType().GetMember("Name");
      bool isProp = false;
      if (members[0].MemberType == MemberTypes.Property) isProp = true;
      if (isProp) ite2Type.GetType().GetProperty("Name").SetValue(ite2Type, name);
      else ite2Type.GetType().GetField("Name").SetValue(ite2Type, name);
    }
  }
}
