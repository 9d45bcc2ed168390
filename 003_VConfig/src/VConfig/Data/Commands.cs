/*
 * Undoable edits: each command applies its change in Do and reverts it in Undo. The value commands
 * keep both the old and the new values and write them with UndoRedo.LogVarInstances switched off,
 * so the write is not itself logged, then restore the flag to its previous value. The structural
 * commands attach or detach instances and variables, or change class event subscriptions, and then
 * notify DB.CurrentScene when one exists.
 */
using System.Collections.Generic;
using VConfig.Data.Gui;

namespace VConfig.Data
{

  /// <summary>
  /// This class represents an item that produces an undoable and redoable event
  /// </summary>
  public abstract class Command
  {
    /// <summary>
    /// Undo reverses Do using state captured when the command was built.
    /// </summary>
    public abstract void Do();
    public abstract void Undo();

  }

  public class Vec3Command : Command
  {
    double old_x, old_y, old_z;
    double new_x, new_y, new_z;
    public Vec3 v;


    /// <summary>
    /// The setters of these properties are empty, so assignments are ignored and the values always
    /// come from the constructor's arguments.
    /// </summary>
    public Vec3 vec3
    {
      get { return v; }
      set { }
    }
    public Point3D OldPoint
    {
      get { return new Point3D(old_x, old_y, old_z); }
      set { }
    }
    public Point3D NewPoint
    {
      get { return new Point3D(new_x, new_y, new_z); }
      set { }
    }
    public string Name
    {
      get { return v.Name; }
      set { }
    }
    public Vec3Command(Vec3 v, double old_x, double old_y, double old_z, double new_x, double new_y, double new_z)
    {
      this.old_x = old_x;
      this.old_y = old_y;
      this.old_z = old_z;
      this.new_x = new_x;
      this.new_y = new_y;
      this.new_z = new_z;
      this.v = v;
    }

    public override void Do()
    {
      // The previous flag is saved and restored rather than set to true, so a command run while
      // logging is already off leaves it off.
      bool log = global::VConfig.Data.UndoRedo.LogVarInstances;
      global::VConfig.Data.UndoRedo.LogVarInstances = false;
      v.X = new_x;
      v.Y = new_y;
      v.Z = new_z;
      global::VConfig.Data.UndoRedo.LogVarInstances = log;
    }

    public override void Undo()
    {
      bool log = global::VConfig.Data.UndoRedo.LogVarInstances;
      global::VConfig.Data.UndoRedo.LogVarInstances = false;
      v.X = old_x;
      v.Y = old_y;
      v.Z = old_z;
      global::VConfig.Data.UndoRedo.LogVarInstances = log;
    }
  }

  public class Vec2Command : Command
  {
    double old_x, old_y;
    double new_x, new_y;
    public Vec2 v;

    public Vec2Command(Vec2 v, double old_x, double old_y, double new_x, double new_y)
    {
      this.old_x = old_x;
      this.old_y = old_y;
      this.new_x = new_x;
      this.new_y = new_y;
      this.v = v;
    }

    public override void Do()
    {
      bool log = global::VConfig.Data.UndoRedo.LogVarInstances;
      global::VConfig.Data.UndoRedo.LogVarInstances = false;
      v.X = new_x;
      v.Y = new_y;
      global::VConfig.Data.UndoRedo.LogVarInstances = log;
    }

    public override void Undo()
    {
      bool log = global::VConfig.Data.UndoRedo.LogVarInstances;
      global::VConfig.Data.UndoRedo.LogVarInstances = false;
      v.X = old_x;
      v.Y = old_y;
      global::VConfig.Data.UndoRedo.LogVarInstances = log;
    }
  }

  public class VarInstanceValueTypeCommand : Command
  {
    public object old_val;
    public object new_val;
    public VarInstanceValueType v;

    public VarInstanceValueTypeCommand(VarInstanceValueType var, object old_val, object new_val)
    {
      this.old_val = old_val;
      this.new_val = new_val;
      this.v = var;
    }

    public override void Do()
    {
      bool log = global::VConfig.Data.UndoRedo.LogVarInstances;
      global::VConfig.Data.UndoRedo.LogVarInstances = false;
      this.v.SetValue(new_val);
      global::VConfig.Data.UndoRedo.LogVarInstances = log;
    }

    public override void Undo()
    {
      bool log = global::VConfig.Data.UndoRedo.LogVarInstances;
      global::VConfig.Data.UndoRedo.LogVarInstances = false;
      this.v.SetValue(old_val);
      global::VConfig.Data.UndoRedo.LogVarInstances = log;
    }
  }

  public class CommandIncrease : Command
  {
    ClassInstance class_instance;
    ObjectList object_list;
    /// <summary>
    /// The instance is created once, here, so repeated Do and Undo attach and detach the same
    /// object; its name is New plus Name plus the current list count, e.g. Name Lamp with 3 entries
    /// gives NewLamp3.
    /// </summary>
    public CommandIncrease(ObjectList object_list, ItemClass ClassType, string Name)
    {
      this.object_list = object_list;
      class_instance = ClassType.CreateInstance();
      class_instance.Name = "New" + Name + object_list.Count;
    }

    public override void Do()
    {
      // Setting ParentContainer attaches the instance to the list; Undo detaches it by setting
      // null.
      class_instance.ParentContainer = object_list;
      DB.CurrentScene.OnElementAdded();
    }

    public override void Undo()
    {
      class_instance.ParentContainer = null;
      DB.CurrentScene.OnElementAdded();
    }
  }

  public class CommandRemoveVariable : Command
  {
    IVarContainer parent_container;
    VarInstance var_instance;

    public CommandRemoveVariable(IVarContainer parent_container, VarInstance var_instance)
    {
      this.parent_container = parent_container;
      this.var_instance = var_instance;
    }

    /// <summary>
    /// Besides removing the variable, this clears its ParentContainer; if the owner is a class
    /// instance the scene re-executes it, and then the scene structure is marked changed. The scene
    /// steps are skipped when there is no current scene.
    /// </summary>
    public override void Do()
    {
      parent_container.RemoveVariable(var_instance);
      var_instance.ParentContainer = null;

      ClassInstance parent = parent_container as ClassInstance;

      if (DB.CurrentScene != null)
      {
        if (parent != null)
          DB.CurrentScene.Execute(parent);


        DB.CurrentScene.MarkSceneStructureChanged();
        DB.CurrentScene.OnElementAdded();
      }
    }

    public override void Undo()
    {
      parent_container.AddVariable(var_instance);

      if (DB.CurrentScene != null)
      {
        ClassInstance parent = parent_container as ClassInstance;
        if (parent != null)
          DB.CurrentScene.Execute(parent_container as ClassInstance);

        DB.CurrentScene.MarkSceneStructureChanged();
        DB.CurrentScene.OnElementAdded();
      }
    }
  }

  public class CommandDisposeInstance : Command
  {
    private ItemClass item_class;
    private ClassInstance class_instance;
    private List<ClassInstance> instances;

    public CommandDisposeInstance(ItemClass item_class, List<ClassInstance> instances, ClassInstance class_instance)
    {
      this.class_instance = class_instance;
      this.item_class = item_class;
      this.instances = instances;
    }

    /// <summary>
    /// Unsubscribing with a new delegate works because delegates compare equal by target and
    /// method; afterwards the instance no longer follows variables added to or removed from its
    /// class. Undo resubscribes and adds it back.
    /// </summary>
    public override void Do()
    {
      item_class.VariableAdded -= new VariableEventHandler(class_instance.OnVariableAdded);
      item_class.VariableRemoved -= new VariableEventHandler(class_instance.OnVariableRemoved);
      instances.Remove(class_instance);
      if (DB.CurrentScene != null)
      {
        DB.CurrentScene.MarkSceneStructureChanged();
        DB.CurrentScene.OnElementAdded();
      }
    }

    public override void Undo()
    {
      item_class.VariableAdded += new VariableEventHandler(class_instance.OnVariableAdded);
      item_class.VariableRemoved += new VariableEventHandler(class_instance.OnVariableRemoved);
      instances.Add(class_instance);

      if (DB.CurrentScene != null)
      {
        DB.CurrentScene.MarkSceneStructureChanged();
        DB.CurrentScene.OnElementAdded();
      }
    }
  }

  /// <summary>
  /// Base for commands that act on a scene passed in at construction rather than on
  /// DB.CurrentScene.
  /// </summary>
  public abstract class CommandScene : Command
  {
    protected Scene scene;

    public CommandScene(Scene scene)
    {
      this.scene = scene;
    }
  }

  public class DeleteClassInstance : CommandScene
  {
    ClassInstance ci;

    public DeleteClassInstance(Scene scene, ClassInstance ci)
      : base(scene)
    {
      this.ci = ci;
    }

    public override void Do()
    {
      // The instance is removed from the scene's item_class as a variable; Undo adds the same
      // object back.
      scene.item_class.RemoveVariable(ci);
    }

    public override void Undo()
    {
      scene.item_class.AddVariable(ci);
    }
  }
}
