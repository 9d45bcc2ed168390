/*
 * An instance of an item class. It holds one VarInstance per variable, looks them up by name, and
 * keeps up with its class by reacting to the class's variable-added and variable-removed events.
 * Cloning goes through the class's CreateInstance and then clones each variable into the new
 * instance. Save writes the variables under a Variables element, and Load matches saved nodes back
 * to existing variables by guid, then by name. The interface table is cached and rebuilt whenever
 * it no longer matches the class's interfaces, and Dispose hands the instance back to its class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using VConfig.Data.Gui;
using VConfig.Data.Yf;



namespace VConfig.Data
{


  public class ClassInstance : VarInstanceComplexType, ISceneItem
  {
    /// <summary>
    /// Starts as true, so an instance counts as placed unless something clears it.
    /// </summary>
    private VarInstanceBoolean _IsPlaced = new VarInstanceBoolean(true);

    private bool has_reflected_variables = false;

    public int render_id;

    public override string SimpleTypeName
    {
      get { return item_class.Name; }
    }

    [Browsable(false)]
    public VarInstanceBoolean IsPlaced
    {
      get { return _IsPlaced; }
      set { _IsPlaced = value; }
    }

    /// <summary>
    /// Scans linearly and returns the first variable whose Name matches exactly, or null when none
    /// does; the string indexer below uses this too.
    /// </summary>
    public VarInstance FindVariable(string var_name)
    {
      foreach (VarInstance v in this.Variables)
        if (v.Name == var_name)
          return v;
      return null;
    }

    ItemClass _item_class;
    [Browsable(false)]
    public ItemClass item_class
    {
      get { return _item_class; }
      set
      {
        _item_class = value;
      }
    }
    [Browsable(false)]
    public string ClassName
    {
      get { return item_class.Name; }
    }

    public List<GuiBase> GetGuiElements()
    {
      return item_class.GetAllGuiElements();
    }

    public VarInstance this[string varName]
    {
      get
      {
        return FindVariable(varName);
      }
    }

    /// <summary>
    /// The new instance comes from item_class.CreateInstance(false) and gets this instance's Name
    /// and clone_master; each variable is then cloned with the new instance passed as its owner.
    /// </summary>
    public override object Clone()
    {
      ClassInstance newinstance = item_class.CreateInstance(false);
      newinstance.Name = Name;
      newinstance.clone_master = clone_master;
      foreach (VarInstance vi in Variables)
      {
        vi.Clone(newinstance);
      }
      return newinstance;
    }


    /// <summary>
    /// Clones the variable just added to the class, with this instance as its owner; a visual copy
    /// starts with IsPlaced false so it does not count as placed yet.
    /// </summary>
    public void OnVariableAdded(IVarContainer sender, VariableEventArgs e)
    {
      VarInstance vi_copy = (VarInstance)e.Var.Clone(this);

      if (vi_copy is IVisual)
        ((IVisual)vi_copy).IsPlaced.Value = false;

    }

    public void OnVariableRemoved(IVarContainer sender, VariableEventArgs e)
    {
      // Matches are gathered first because removing from Variables while enumerating it would
      // break the enumeration; every variable with the removed name goes, duplicates included.
      List<VarInstance> jvar = new List<VarInstance>();
      foreach (VarInstance v in Variables)
        if (v.Name == e.Var.Name)
          jvar.Add(v);

      foreach (VarInstance var in jvar)
        this.RemoveVariable(var);
    }

    public void RemoveAllVariables()
    {
      List<VarInstance> jvar = new List<VarInstance>();
      jvar.AddRange(this.Variables);

      foreach (VarInstance var in jvar)
        this.RemoveVariable(var);
    }

    public ClassInstance()
    {

    }

    public ClassInstance(ItemClass item_class)
    {
      this.item_class = item_class;
    }

    public virtual void ExecuteFunctions(Scene scene)
    {
      item_class.ExecuteFunctions(this, scene);
    }



    public override void Save(XmlWriter writer)
    {
      this.WriteBasicAttributes(writer);
      writer.WriteAttributeString("ItemClass_class_id", item_class.class_id.ToString());
      writer.WriteAttributeString("has_reflected_variables", has_reflected_variables.ToString());
      writer.WriteStartElement("Variables");
      foreach (VarInstance vi in Variables)
      {
        writer.WriteStartElement("Variable");
        vi.Save(writer);
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }
    public override void Load(XmlNode node)
    {
      this.LoadBasicAttributes(node);
      // Reset on every load; the saved has_reflected_variables attribute is not read back.
      has_reflected_variables = false;
      XmlNodeList varnodes = node.SelectNodes("Variables/Variable");
      foreach (XmlNode n in varnodes)
      {

        // Saved variables are matched by guid first, then by Name if no variable has that guid;
        // nodes that match nothing are skipped.
        if (n.Attributes["guid"] != null)
        {
          VarInstance var = Tools.FindVarInstance(Variables, new Guid(n.Attributes["guid"].Value));

          if (var != null)
          {
            var.Load(n);
          }
          else // if not we may have changed an existing variable from class instance
          {
            XmlNode nodename = n.Attributes["Name"];
            if (nodename != null)
            {
              var = Tools.FindVarInstance(Variables, nodename.Value);
              if (var != null) var.Load(n);
            }
          }
        }
        else // old scene file, we map by variable name
        {
          // A node without a guid must carry a Name attribute, otherwise reading Value fails.
          string name = n.Attributes["Name"].Value;
          if (this[name] != null)
            this[name].Load(n);
        }


      }
    }


    /// <summary>
    /// True only when a cache exists, the counts agree, every class interface name is a key, and
    /// every cached instance's name is still implemented by the class.
    /// </summary>
    bool IsInterfaceListCurrent()
    {
      if (_Interfaces == null || item_class == null) return false;
      if (item_class.Interfaces.Count != _Interfaces.Count) return false;
      foreach (OldItemInterface ii in item_class.Interfaces.Values)
      {
        if (!_Interfaces.ContainsKey(ii.Name)) return false;
      }
      foreach (InterfaceInstance ii in _Interfaces.Values)
      {
        if (!item_class.ImplementsOldInterface(ii.Name)) return false;
      }
      return true;
    }

    private Hashtable _Interfaces;
    public System.Collections.Hashtable Interfaces
    {
      get
      {
        // A rebuild creates fresh InterfaceInstance objects, so anything held in the previous ones
        // is dropped; with no item_class the old cache, possibly null, is returned unchanged.
        if (item_class != null && !IsInterfaceListCurrent())
        {

          _Interfaces = new Hashtable();
          foreach (OldItemInterface ii in item_class.Interfaces.Values)
          {

            _Interfaces.Add(ii.Name, new InterfaceInstance(ii, this));
          }
        }

        return _Interfaces;
      }
    }

    public bool ImplementsInterface(string Name)
    {
      foreach (InterfaceInstance ii in Interfaces.Values)
      {
        if (ii.Name == Name)
          return true;

      }
      return false;
    }

    public bool ImplementsInterface(OldItemInterface item_interface)
    {
      return ImplementsInterface(item_interface.Name);
    }

    public override void Dispose()
    {
      base.Dispose();
      item_class.DisposeInstance(this);
    }
  }
}
