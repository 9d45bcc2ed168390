/*
 * Tracks undo and redo globally with static state. SetUndoObject picks the active pair of command
 * stacks: a scene keeps its stacks on itself, and any other object has stacks kept in hash tables.
 * AddCommand runs each command and pushes it, or adds it to the open macro between BeginMacro and
 * EndMacro. Nested macros fold into the outer one. Undo moves commands to the redo stack, and Redo
 * runs them again through AddAndExecuteCommand.
 */
using System;
using System.Collections;
using Calbedex.Collections;

namespace VConfig.Data
{
	public class UndoRedo
	{
		/// <summary>
		/// When the undo stack grows past this, the oldest commands are removed from its bottom.
		/// </summary>
		public static int max_undo_count = 100;
        static Hashtable obj_commands = new Hashtable();
        static Hashtable obj_redo_commands = new Hashtable();
        static object undo_object = null;
		/// <summary>
		/// The innermost open macro; enclosing macros wait on command_macro_stack.
		/// </summary>
		static CommandMacro macro = null;
		public static StackCommand commands = null;
		public static StackCommand redo_commands = null;
        public static Stack command_macro_stack = new Stack();
        public static bool UndoOnGoing = false;
        public static bool RedoOnGoing = false;
        public static Hashtable aftervals = new Hashtable();
        public static Hashtable beforevals = new Hashtable();
        public static bool LogVarInstances = false;
        public static object UndoObject {
            get { return undo_object; }
        }
        private static object data_obj = null;
        public static event EventHandler DoUndoCalled;
        public static event EventHandler CommandsChanged;
        public static event EventHandler UndoObjectChanged;
        private static void OnUndoObjectChanged() { if (UndoObjectChanged != null) UndoObjectChanged(null, new EventArgs()); }
        private static void OnCommandsChanged() { if (CommandsChanged != null) CommandsChanged(null, new EventArgs()); }
        private static void OnDoUndoCalled() { if (DoUndoCalled != null) DoUndoCalled(null, new EventArgs()); }
        public static object GetDataObject() { return data_obj; }
        /// <summary>
        /// Scene stacks are created together, the first time a scene is selected. A null scene
        /// clears both stacks, and from then on AddCommand only runs commands without recording
        /// them.
        /// </summary>
        public static void SetUndoObject(Scene scene, object data_object) {
            data_obj = data_object;
            UndoRedo.undo_object = scene;
            if (scene != null) {
                if (scene.obj_undo_commands == null) {
                    scene.obj_undo_commands = new StackCommand();
                    scene.obj_redo_commands = new StackCommand();
                }
                UndoRedo.commands = (StackCommand)scene.obj_undo_commands;
                UndoRedo.redo_commands = (StackCommand)scene.obj_redo_commands;
            }
            else {
                UndoRedo.commands = null;
                UndoRedo.redo_commands = null;
            }
            OnUndoObjectChanged();
        }
        public static void SetUndoObject(object undo_obj, object data_object) {
            data_obj = data_object;
            UndoRedo.undo_object = undo_obj;
            if (undo_obj != null) {
                // Both stacks are created together, so checking the undo table is enough.
                if (UndoRedo.obj_commands[undo_obj] == null) {
                    UndoRedo.obj_commands[undo_obj] = new StackCommand();
                    UndoRedo.obj_redo_commands[undo_obj] = new StackCommand();
                }
                UndoRedo.commands = (StackCommand)UndoRedo.obj_commands[undo_obj];
                UndoRedo.redo_commands = (StackCommand)UndoRedo.obj_redo_commands[undo_obj];
            }
            else {
                UndoRedo.commands = null;
                UndoRedo.redo_commands = null;
            }
            OnUndoObjectChanged();
        }
        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only in DEBUG
        /// builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void ShowMacroError(string err) {
	    System.Windows.Forms.MessageBox.Show(err);
        }

		/// <summary>
		/// A macro that is already open is pushed aside and becomes the outer one of the new macro.
		/// </summary>
		public static void BeginMacro() {
			if (macro != null) {
				command_macro_stack.Push(macro);
				macro = null;
			}
			// Stays true while any macro is open; only the end of the outermost macro clears it.
			LogVarInstances = true;
			macro = new CommandMacro();
		}
        /// <summary>
        /// Returns true if a macro has been started (with BeginMacro) and not ended (with EndMacro)
        /// </summary>
        /// <returns>True if a macro is on going, false otherwise</returns>
		public static bool IsMacroRunning() {
			return macro!=null;
		}
		/// <summary>
		/// Ending an inner macro adds it to the outer one as a single command without running it
		/// again, since its commands already ran; an empty inner macro is dropped. Ending the
		/// outermost one reduces it and pushes it as one undo step, unless it is empty.
		/// </summary>
		public static void EndMacro() {
			if (macro == null) return;
			if (command_macro_stack.Count > 0) {
				CommandMacro other = (CommandMacro)command_macro_stack.Pop();
				if (macro.CommandCount() > 0)
					other.AddCommand(macro, false);
				macro = other;
				return;
			}
			if (macro.CommandCount()>0) {
				macro.Reduce();
				UndoRedo.PushCommand(macro);
			}
			macro = null;
			LogVarInstances = false;
		}
		public static void PushCommand(Command command) {
            // A new command clears the redo history, except during Redo, so the remaining redo
            // steps survive.
            if (!RedoOnGoing) redo_commands.Clear();
            commands.Push(command);
			while(commands.Count > max_undo_count) commands.BottomRemove();
			OnCommandsChanged();
		}

        public static void AddAndExecuteCommand(Command command) {
            AddCommand(command, true);
        }
		public static void AddCommand(Command command, bool DoCommand) {
			// Commands raised while undoing are not recorded.
			if (UndoOnGoing) return;
			if (commands == null) {
				if (DoCommand) command.Do();
				return;
			}
			else if (macro == null) {
				if (DoCommand) command.Do();
				PushCommand(command);
				return;
			} else {
				macro.AddCommand(command, DoCommand);
			}
		}
		public static void Undo() {
            UndoOnGoing = true;
            // A null result from Pop is skipped, but the scene is still marked as changed.
            Command c = commands.Pop();
			if (c != null) {
				c.Undo();
				redo_commands.Push(c);
				OnCommandsChanged();
				OnDoUndoCalled();
			}
			UndoOnGoing = false;
			DB.CurrentScene.MarkSceneStructureChanged();
		}
		public static void Redo() {
			RedoOnGoing = true;
			Command c = redo_commands.Pop();
			// Running through AddAndExecuteCommand puts the command back on the undo stack, or
			// into the open macro.
			AddAndExecuteCommand(c);
			OnCommandsChanged();
			OnDoUndoCalled();
            RedoOnGoing = false;
			DB.CurrentScene.MarkSceneStructureChanged();
		}
		public static bool CanUndo() {
			return commands != null && commands.Count > 0;
		}
		public static bool CanRedo() {
			return redo_commands != null && redo_commands.Count > 0;
		}
	}
	/// <summary>
	/// Groups commands into one undo step: Do runs them in order and Undo runs them in reverse.
	/// </summary>
	class CommandMacro : Command {
		public System.Collections.ArrayList commands = new System.Collections.ArrayList();
		public CommandMacro() { }
		public int CommandCount() {
			return commands.Count;
		}
        public void AddCommand(Command command, bool do_it) {
			if (do_it) command.Do();
			commands.Add(command);
		}
		public void AddCommand(Command command) {
			command.Do();
			commands.Add(command);
		}
		/// <summary>
		/// Thins out Vec3Command and Vec2Command entries: for each target v, only the first and
		/// last command survive, so A, B, C on one target keep A and C. Undo runs C.Undo and then
		/// A.Undo. Every other command, including VarInstanceValueTypeCommand, is kept.
		/// </summary>
		public void Reduce() {
			Hashtable vec3_2_commands = new Hashtable();
			Hashtable v2 = new Hashtable();
			foreach(Command c in commands) {
				if (c is Vec3Command) {
					Vec3Command vc = (Vec3Command) c;
					if (vec3_2_commands[vc.v] == null)
						vec3_2_commands[vc.v] = vc;
					v2[vc.v] = vc;
				}
				if (c is Vec2Command) {
					Vec2Command vc = (Vec2Command) c;
					if (vec3_2_commands[vc.v] == null)
						vec3_2_commands[vc.v] = vc;
					v2[vc.v] = vc;
				}
				if (c is VarInstanceValueTypeCommand) {
				    VarInstanceValueTypeCommand vc = (VarInstanceValueTypeCommand)c;
				    if (vec3_2_commands[vc.v] == null)
				        vec3_2_commands[vc.v] = vc;
				    v2[vc.v] = vc;
				}
			}
			System.Collections.ArrayList ar = new System.Collections.ArrayList();
			foreach(Command c in commands) {
				Vec3Command vc = c as Vec3Command;
				Vec2Command v2c = c as Vec2Command;
			    VarInstanceValueTypeCommand var = c as VarInstanceValueTypeCommand;
			    if (vc != null) {
					if (vec3_2_commands[vc.v] == vc || v2[vc.v] == vc)
						ar.Add(c);
				} 
				else if (v2c != null) {
					if (vec3_2_commands[v2c.v] == v2c || v2[v2c.v] == v2c)
						ar.Add(c);
				} else {
					ar.Add(c);
				}
			}
			commands = ar;
		}
		public override void Do()
		{
		    for (int i = 0; i < commands.Count; i++)
		    {
		        ((Command) commands[i]).Do();
		    }
		   }
		public override void Undo()
		{
		    for (int i = commands.Count - 1; i >= 0; i--)
		    {
		        ((Command) commands[i]).Undo();
		    }
		}
	}
}
