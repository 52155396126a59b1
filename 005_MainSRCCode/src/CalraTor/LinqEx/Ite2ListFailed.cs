using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CalraTor {
  /// <summary>
  /// An enhanced version of the List(of t) type.
  /// </summary>
  /// <typeparam name="t"></typeparam>
  public class Ite2ListFailed<t> : List<t> {
    /// <summary>
    /// Gets or sets an item by an index which is of this item's name.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    private new t this[string index] {
      // Delegates to getNameMember, which returns null when nothing matches; the result is then
      // cast to t.
      get {
        object item= null;
        if (this.Count() == 0) return (t)item;
          item =getNameMember("Name", index);
        return (t) item;
      }
      set {
        string name="Name";
        MemberInfo[] members = typeof(t).GetMember(name);// "Name has been check in the FieldsInAList class
        bool isProp = false;
        if (members[0].MemberType == MemberTypes.Property) isProp = true;
        // Writes go through the IList<t> view, which reaches List<t>'s int indexer rather than
        // this hidden string indexer.
        IList<t> list = this;
        for (int ii = 0; ii < this.Count(); ii++) {
          t item= list[ii];
          string s = null;
          if (isProp ) s = getNameProperty(item, name); 
          else s = getNameField(item,name);
          if (s == index) {
            list[ii] = value;
            break;
          }
        }
        throw new Exception("Invalid Type.");
      }
    }

    /// <summary>
    /// Scans items in order and returns the first whose Name member, as text, equals index; returns
    /// null when none does.
    /// </summary>
    private object getNameMember(string Name, string index) {
      MemberInfo[] members = typeof(t).GetMember(Name);// "Name has been check in the FieldsInAList class
      bool isProp = false;
      if (members[0].MemberType == MemberTypes.Property) isProp = true;     
      string nameprop = null;
      if (isProp) {
        foreach (t item in this) {
          nameprop = getNameProperty(item, Name);
          if (nameprop == index) return item;
        }
      } else {
        foreach (t item in this) {
          nameprop = getNameField(item, Name);
          if (nameprop == index) return item;
        }        
      }
      return null;
    }

    /// <summary>
    /// A missing field gives string.Empty instead of throwing.
    /// </summary>
    private string getNameField(t tObj, string Name) {
      FieldInfo field = tObj.GetType().GetField ( Name );
      if (field == null) return string.Empty;
      return field.GetValue(tObj).ToString();
    }

    /// <summary>
    /// A missing property gives string.Empty instead of throwing.
    /// </summary>
    private string getNameProperty(t tObj, string Name) {
      PropertyInfo prop =tObj.GetType().GetProperty (Name);
      if (prop == null) return string.Empty;
      return prop.GetValue(tObj).ToString() ;
    }
  }
}
