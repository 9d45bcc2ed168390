using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using SlimDX;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VConfig.Graphics3D;
using Calbedex.Shared;
using VConfig.Graphics3D.GeoTools;
using System.Threading;

namespace VConfig.Data
{
	public class Tools
	{
        /// <summary>
        /// A fixed en-US format makes AsDecimal use a comma group separator and a dot decimal point
        /// whatever the user's culture.
        /// </summary>
        static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;

		static public ItemClass item_class = null;

		//if same error is called many times in a row only show the first.  Needed because of summing up mesh bounding boxes.
		public static double last_error_time = 0;
		/// <summary>
		/// Holds at most 20 recent Error objects; CallError drops the oldest before adding once 20
		/// are queued.
		/// </summary>
		static public Queue ErrorQueue = new Queue();
		/// <summary>
		/// Keyed by message text, and cleared whenever CallError sees a new frame time.
		/// </summary>
		static public Hashtable prev_errors = new Hashtable(); //needed for calls within a frame

		public class Error
		{
			public Error( string msg, string emsg, int ErrCode, ErrorLevel level )
			{
				Message = msg;
				this.ErrCode = ErrCode;
				this.Level = level;
				this.ExceptionMessage = emsg;
			}

			public string Message;
			public string ExceptionMessage;
			public int ErrCode;
			public ErrorLevel Level;
		}

		static public bool IgnoreErrors = false; //used to indicate if errors should be ignored (used for example during scene destruction).

		/// <summary>
		/// The Exception branch of the four-argument overload reads ex's type and message, so with
		/// no exception object available the level is lowered to Error.
		/// </summary>
		public static void CallError( string msg, int ErrCode, ErrorLevel level )
		{
			if ( level == ErrorLevel.Exception ) //use CallError overload where we can provide exception ptr
				level = ErrorLevel.Error;

			Tools.CallError( msg, ErrCode, level, null );
		}

		public static string GetFullExceptionInfo( ThreadExceptionEventArgs teea )
		{
			return GetFullExceptionInfo( teea.Exception );
		}
		/// <summary>
		/// Appends the message and stack trace of e, then of each inner exception in turn, with a
		/// line holding a dash between them.
		/// </summary>
		public static string GetFullExceptionInfo( Exception e )
		{
			StringBuilder m = new StringBuilder();
			m.Append( e.Message );
			m.Append( "\n" + e.StackTrace );

			Exception e2 = e;

			while ( e2.InnerException != null )
			{
				e2 = e2.InnerException;
				m.Append( "\n-\n" + e2.Message );
				m.Append( "\n" + e2.StackTrace );
			}

			return m.ToString();
		}
		/// <summary>
		/// De-duplicates by message within one frame: if DB.current_time is unchanged since the
		/// last call and this text was already seen, the call returns at once. Otherwise the table
		/// is emptied and the new frame starts tracking.
		/// </summary>
		public static void CallError( string msg, int ErrCode, ErrorLevel level, Exception ex )
		{
			if ( last_error_time == DB.current_time ) //same frame
			{
				if ( prev_errors[msg] != null )
					return;
			}
			else
				prev_errors.Clear();

			last_error_time = DB.current_time;
			// Recorded before the undo check, so a message raised during undo still suppresses
			// repeats later in the same frame.
			prev_errors[msg] = msg;

			//when undoing we dont want to get nagged by dialogs (for instance when we need to set a radar again to a old value its out of range (because re last cont => flicker bug
			if ( UndoRedo.UndoOnGoing )
				return;

			Error gErr = new Error( msg, level == ErrorLevel.Exception ? GetFullExceptionInfo( ex ) : "", ErrCode, level );

			// Dialogs are shown only when errors aren't ignored, UI is allowed, and the call is
			// already on the main control's thread. Warnings and infos go to the message form if a
			// main form exists, exceptions open the problem report, errors while loading go to the
			// message form, and others raise a modal box.
			if ( !Tools.IgnoreErrors && DB.AllowUI )
			{
				if ( ( DB.main_control != null ) && ( !DB.main_control.InvokeRequired ) )
				{
					if ( ( DB.main_form != null ) && ( gErr.Level == ErrorLevel.Warning || gErr.Level == ErrorLevel.Info ) )
						DB.message_form.SetMessage( "warning: " + gErr.Message, gErr.Level == ErrorLevel.Warning ? true : false );
					else if ( gErr.Level == ErrorLevel.Exception )
					{
						uctProblemReport upr = new uctProblemReport( gErr.Message, ex.GetType().ToString() + "\n" + ex.Message, gErr.ExceptionMessage, uctProblemReport.ePrButtons.OK_QUIT );

						DialogResult res;
						try
						{
							res = upr.ShowDialog( DB.main_control );
						}
						catch { res = upr.ShowDialog(); }//ugly fix

						// Cancel in the problem report is its quit choice and ends the
						// application.
						if ( res == DialogResult.Cancel ) //quit
							Application.Exit();
					}
					else if ( DB.isLoading )
						DB.message_form.SetMessage( gErr.Message, false );
					else
						MessageBox.Show( gErr.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}

			if ( ErrorQueue.Count >= 20 ) //prevent error overflows...
				ErrorQueue.Dequeue();

			// The error is queued and ErrorRaised fires even when no dialog was shown, as long as
			// the call was not filtered out by the frame or undo checks.
			if ( gErr != null )
				ErrorQueue.Enqueue( gErr );

			if ( ErrorRaised != null )
				ErrorRaised( gErr, new EventArgs() );
		}

		public static event EventHandler ErrorRaised;

		/// <summary>
		/// Prefixes "v_" and turns spaces, dashes, slashes, backslashes and dots into underscores:
		/// "part-1 a.b" becomes "v_part_1_a_b".
		/// </summary>
		static public string CodeFriendlyName( string name )
		{
			return "v_" + name.Replace( " ", "_" ).Replace( "-", "_" ).Replace( @"\", "_" ).Replace( ".", "_" ).Replace( "/", "_" );
		}

		public List<PluginClass> class_plugins = new List<PluginClass>();

		static public List<ItemClassProxy> GetClasses( Type classtype, Model model )
		{
			List<ItemClassProxy> ret = new List<ItemClassProxy>();
			List<ItemClassProxy> all_classes = model.GetClassProxies();
			foreach ( ItemClassProxy item_class in all_classes )
			{
				if ( item_class.IsClassOfType( classtype ) )
					ret.Add( item_class );
			}
			return ret;
		}

		/// <summary>
		/// The divided value gets grouping and exactly the given number of decimals: 1234567 with 2
		/// decimals and divider 1000 is 1234.567, formatted as "1,234.57".
		/// </summary>
		static public string AsDecimal( double val, int decimals, float divider )
		{
			string postfix = "";
			for ( int i = 0; i < decimals; i++ )
				postfix += "0";
			double tal = val / (float)divider;
			return tal.ToString( "###,##0." + postfix, nfi );
		}

		static public string AsDecimal( double val, int decimals )
		{
			return AsDecimal( val, decimals, 1 );
		}

		/// <summary>
		/// Checks every entry at one level before descending, so a match near the top wins over a
		/// deeper one.
		/// </summary>
		static public VarInstance FindVarInstance( List<VarInstance> variables, Guid guid )
		{
			foreach ( VarInstance var in variables )
				if ( var.guid == guid )
					return var;

			foreach ( VarInstance var in variables )
			{
				VarInstance gvar = FindVarInstance( var.Variables, guid );
				if ( gvar != null )
					return gvar;
			}
			return null;
		}

		/// <summary>
		/// Besides an equal guid, the candidate's FullName must contain the wanted one's FullName,
		/// so entries sharing a guid elsewhere in the tree are passed over.
		/// </summary>
		static public VarInstance FindVarInstance( List<VarInstance> variables, VarInstance in_var )
		{
			foreach ( VarInstance var in variables )
				if ( var.guid == in_var.guid && var.FullName.IndexOf( in_var.FullName ) >= 0 ) //tjekker om guids redefineres...
					return var;

			foreach ( VarInstance var in variables )
			{
				VarInstance gvar = FindVarInstance( var.Variables, in_var );
				if ( gvar != null )
					return gvar;
			}
			return null;
		}

		static public VarInstance FindVarInstance( IVarContainer var_container, string name )
		{
			return FindVarInstance( var_container.Variables, name );
		}

		/// <summary>
		/// The regex takes everything from the first dot: for "a.b.c" the head "a" is looked up and
		/// "b.c" is then searched inside it the same way. If no entry matches the head, the whole
		/// string is compared to plain names.
		/// </summary>
		static public VarInstance FindVarInstance( List<VarInstance> variables, string name )
		{
			Regex rx = new Regex( @"\..*" );
			Match m = rx.Match( name );
			if ( m.Value != "" ) //OK, a subvariable has been specified.
			{
				foreach ( VarInstance var in variables )
				{
					if ( var.Name == name.Replace( m.Value, "" ) )
					{
						VarInstance subvar = FindVarInstance( var, m.Value.Substring( 1 ) );
						return subvar;
					}
				}
			}

			foreach ( VarInstance var in variables )
			{
				if ( var.Name == name )
					return var;
			}

			return null;
		}

		/// <summary>
		/// Compares by reference and searches the whole subtree depth-first.
		/// </summary>
		static public bool HasVariable( IVarContainer var_container, VarInstance vi )
		{
			foreach ( VarInstance var in var_container.Variables )
			{
				if ( ( var ) == ( vi ) )
					return true;
				else if ( HasVariable( var, vi ) )
					return true;
			}
			return false;
		}

		static public string[] GetVariables( IVarContainer var_container, Type type )
		{
			List<string> tmp = new List<string>();
			foreach ( VarInstance var in var_container.Variables )
				if ( var.GetType() == type )
					tmp.Add( var.Name );
			return tmp.ToArray();
		}

		/// <summary>
		/// Returns the container followed by all descendants in pre-order.
		/// </summary>
		static public List<IVarContainer> GetVarsRecursive( IVarContainer var )
		{
			List<IVarContainer> all_vars = new List<IVarContainer>();
			all_vars.Add( var );
			foreach ( IVarContainer childvar in var.Variables )
			{
				all_vars.AddRange( GetVarsRecursive( childvar ) );
			}
			return all_vars;
		}

		/// <summary>
		/// Climbs ParentContainer links until an ItemClass is reached and returns its scene; any
		/// other kind of parent ends the walk with null.
		/// </summary>
		static public Scene GetScene( VarInstance var )
		{
			if ( var.ParentContainer is ItemClass )
				return ((ItemClass)var.ParentContainer).scene;
			else if ( var.ParentContainer is VarInstance )
				return GetScene( (VarInstance)var.ParentContainer );
			return null;
		}

		/// <summary>
		/// Names are dotted paths from the starting container: with an empty prefix, a match x
		/// inside part p is reported as "p.x".
		/// </summary>
		static public string[] GetVariablesIncludingSubpartVariables( IVarContainer var_container, Type type, string prefix )
		{
			List<string> tmp = new List<string>();
			foreach ( VarInstance var in var_container.Variables )
			{
				if ( var.GetType() == type )
					tmp.Add( prefix + var.Name );

				tmp.AddRange( GetVariablesIncludingSubpartVariables( var, type, prefix + var.Name + "." ) );
			}

			return tmp.ToArray();
		}

		// Valuetype = RADAR or ELEMENT
		static public string[] GetValueTypeVariables( ItemClass item_class )
		{
			List<string> tmp = new List<string>();
			foreach ( VarInstance var in item_class.Variables )
				if ( var is VarInstanceValueType )
					tmp.Add( var.Name );
			return tmp.ToArray();
		}

		/// <summary>
		/// Letters, digits and underscores only, case-insensitive, and no leading digit: "_1a" and
		/// "Ab2" pass, "1a" and "a-b" fail, and "" fails.
		/// </summary>
		static public bool IsValidName( string name )
		{
			if ( name.Length == 0 )
				return false;

			char[] s = name.ToLower().ToCharArray();
			bool first = true;
			foreach ( char c in s )
			{
				if ( ( c < 'a' || c > 'z' ) && ( c < '0' || c > '9' ) && c != '_' )
					return false;

				if ( ( c >= '0' && c <= '9' ) && first )
					return false;

				first = false;
			}
			return true;
		}

		/// <summary>
		/// Same characters as IsValidName plus spaces, and a leading digit is allowed.
		/// </summary>
		static public bool IsValidName2( string name )
		{
			if ( name.Length == 0 )
				return false;

			char[] s = name.ToLower().ToCharArray();
			foreach ( char c in s )
			{
				if ( ( c < 'a' || c > 'z' ) && ( c < '0' || c > '9' ) && c != '_' && c != ' ' )
					return false;
			}
			return true;
		}

		// return-by-parameter is used because the list only has to be allocated once!!!

		static public void FindElementInstances( IVarContainer var_instance, ref List<ElementInstance> elements )
		{
			elements.Clear();

			PFindElementInstances( var_instance, ref elements );
		}

		/// <summary>
		/// Matches the exact runtime type, so subclasses of ElementInstance are not collected; the
		/// whole tree below is still searched.
		/// </summary>
		static private void PFindElementInstances( IVarContainer var_instance, ref List<ElementInstance> elements )
		{
			if ( var_instance.GetType() == typeof( ElementInstance ) ) // NOTICE, we only need to search ClassInstances and ArrayVariableInstances... 
				elements.Add( (ElementInstance)var_instance );
			List<VarInstance> vars = var_instance.Variables;
			foreach ( VarInstance var in vars )
				PFindElementInstances( var, ref elements );
		}

		static public void AddElementInstances( IVarContainer container, ref List<ElementInstance> elements )
		{
			PFindElementInstances( container, ref elements );
		}

		static public void FindElementInstances( List<VarInstance> var_instances, ref List<ElementInstance> elements )
		{
			elements.Clear();

			PFindElementInstances( var_instances, ref elements );
		}

		static private void PFindElementInstances( List<VarInstance> var_instances, ref List<ElementInstance> elements )
		{
			foreach ( VarInstance var in var_instances )
				PFindElementInstances( var, ref elements );
		}

		static public void FindClassInstances( IVarContainer vars, ref List<ClassInstance> classes )
		{
			classes.Clear();
			PFindClassInstances( vars, ref classes );
		}

		static public void FindClassInstances( Scene in_scene, ref List<ClassInstance> classes )
		{
			FindClassInstances( (IVarContainer)in_scene.item_class, ref classes );
		}

		/// <summary>
		/// Recursion continues below each ClassInstance, so nested class instances are collected as
		/// well as outer ones.
		/// </summary>
		static private void PFindClassInstances( IVarContainer vars, ref List<ClassInstance> classes )
		{
			foreach ( VarInstance var in vars.Variables )
			{
				if ( var is ClassInstance )
					classes.Add( (ClassInstance)var ); // just return this class, it already contains all other classes

				PFindClassInstances( var, ref classes );
			}
		}

		static public void FindIVisualsAdd( VarInstance var, ref List<IVisual> visuals )
		{
			PFindIVisuals( var, ref visuals );
		}

		static public void FindIVisuals( VarInstance var, ref List<IVisual> visuals )
		{
			visuals.Clear();

			PFindIVisuals( var, ref visuals );
		}

		static private void PFindIVisuals( VarInstance var, ref List<IVisual> visuals )
		{
			if ( var is IVisual )
				visuals.Add( (IVisual)var );

			foreach ( VarInstance childvar in var.Variables )
				PFindIVisuals( childvar, ref visuals );
		}

		static public void FindIVisuals( List<VarInstance> var_instances, ref List<IVisual> visuals )
		{
			visuals.Clear();

			PFindIVisuals( var_instances, ref visuals );
		}

		static private void PFindIVisuals( List<VarInstance> var_instances, ref List<IVisual> visuals )
		{
			foreach ( VarInstance var in var_instances )
				PFindIVisuals( var, ref visuals );
		}


		/// <summary>
		/// Walks each visual's ParentGroup chain to its top, so every enclosing group appears once;
		/// the Hashtable removes duplicates, and the order of the result is not defined.
		/// </summary>
		static public List<ItemGroup> FindGroups( List<IVisual> visuals )
		{
			Hashtable groups = new Hashtable();

			foreach ( IVisual var in visuals )
			{
				IVisualGroupItem pivis = var;
				while ( pivis.ParentGroup != null )
				{
					groups[pivis.ParentGroup] = pivis.ParentGroup;
					pivis = pivis.ParentGroup;
				}
			}

			List<ItemGroup> res = new List<ItemGroup>();
			foreach ( ItemGroup key in groups.Keys )
				res.Add( key );

			return res;
		}

		// copy selection
		static public List<VarInstance> clipboard_var_instances = new List<VarInstance>();

		/// <summary>
		/// Maps each selected visual to its ancestor that sits directly under the ItemClass, so
		/// copying a part copies its whole top-level item once. The clipboard is left unchanged if
		/// nothing qualifies.
		/// </summary>
		public static void InitCopySelection( Selection selection )
		{
			List<VarInstance> corrected_selection = new List<VarInstance>();
			foreach ( IVisual select in selection.GetSelection() )
			{
				IVarContainer pc = select.ParentContainer;

				if ( pc is ItemClass )
				{
					if ( !corrected_selection.Contains( (VarInstance)select ) )
						corrected_selection.Add( (VarInstance)select );
				}
				else
					while ( pc is VarInstance )
					{
						if ( pc is ItemClass )
							break;

						VarInstance vi = (VarInstance)pc;
						pc = vi.ParentContainer;

						if ( pc is ItemClass ) //no need to track ancestors down to the item class since all selected item is part of the same class
						{
							if ( !corrected_selection.Contains( vi ) )
								corrected_selection.Add( vi );
							break;
						}
					}
			}

			if ( corrected_selection.Count > 0 )
				Tools.CopyVarInstances( corrected_selection );
		}

		/// <summary>
		/// The paste runs as a command through UndoRedo so it can be undone, and the visuals it
		/// creates become the new selection.
		/// </summary>
		static public void Paste( Selection selection, Scene scene, ISceneRenderer scene_render, Vector3 hp_snap )
		{
			selection.Clear();

			PasteCommand pc = new PasteCommand( scene, scene_render, scene.item_class, clipboard_var_instances, hp_snap );
			UndoRedo.AddAndExecuteCommand( pc );

			selection.SelectListAdd( pc.visuals );
		}

		static public void CopyVarInstance( VarInstance var_instance )
		{
			clipboard_var_instances.Clear();
			clipboard_var_instances.Add( var_instance );
		}

		static public void CopyVarInstances( List<VarInstance> var_instances )
		{
			clipboard_var_instances.Clear();
			clipboard_var_instances.AddRange( var_instances );
		}

		static public bool ClipboardEmpty
		{
			get { return clipboard_var_instances.Count == 0; }
		}

		static public bool HasVisual( VarInstance var )
		{
			if ( var is IVisual )
				return true;

			foreach ( VarInstance childvar in var.Variables )
				if ( HasVisual( childvar ) )
					return true;

			return false;
		}

		static public ItemFolder FindFolder( ItemFolder root, string name )
		{
			if ( root.Name == name )
				return root;
			foreach ( object var in root.Children )
				if ( var is ItemFolder )
				{
					ItemFolder vFound = FindFolder( (ItemFolder)var, name );
					if ( vFound != null )
						return vFound;
				}
			return null;
		}

		static public ItemFolder FindFolder( ItemFolder root, Guid guid )
		{
			if ( root.guid == guid )
				return root;
			foreach ( object var in root.Children )
				if ( var is ItemFolder )
				{
					ItemFolder vFound = FindFolder( (ItemFolder)var, guid );
					if ( vFound != null )
						return vFound;
				}
			return null;
		}

		static Random r = new Random();

		/// <summary>
		/// Returns a value from 0 to 65535.
		/// </summary>
		static public int GetRandom()
		{
			return (int)( r.NextDouble() * 65536.0 );
		}

		static public bool HasDiscreetValues( VarInstance var )
		{
			if ( !( var is VarInstanceValueType ) )
				return false;

			VarInstanceValueType vvit = (VarInstanceValueType)var;

			// True only for value-type variables whose domain lists at least one discrete value.
			return ( vvit.Domain.GetDiscreetValues().Length > 0 );
		}

		/// <summary>
		/// Finds the position of the highest set bit and returns the power above it, so 5 gives 8
		/// and an exact power such as 4 also gives 8.
		/// </summary>
		static public int NextPowerOfTwo( int a ) //returns 1 if lower than zero.
		{
			if ( a < 0 )
				return 1;

			int c = 0;
			int msb = Marshal.SizeOf( a ) * 8;
			while ( c < msb && ( ( a >> c ) != 1 ) )
				c++;

			return 1 << ( c + 1 );
		}

		/// <summary>
		/// Converts WGS84 latitude and longitude in degrees to UTM metres; a negative zone makes
		/// the code pick one, including the Norway and Svalbard exceptions.
		/// </summary>
		static public void LatLong2UTM( double latitude, double longitude, int zone, out double northing, out double easting )
		{
			Globals.RestoreFPUPrecision();

			//Assumed Datum is the WGS84 datum

			double DATUM_A = 6378137.0;
			double DATUM_E2 = 0.00669438;
			double k0 = 0.9996;

			// Wraps longitude into -180 to 180: 190 becomes 190 + 180 - 360 - 180 = -170.
			double m = ( longitude + 180 - Math.Floor( ( longitude + 180 ) / 360 ) * 360 - 180 );

			double x = latitude * 0.0174532925;
			double y = m * 0.0174532925;

			double float_zone = (double)( zone );
			//ok, user didnt pass a zone, calculate it
			if ( zone < 0 )
			{
				// Six-degree zones numbered from -180: for m = 10 this is floor(190 / 6) + 1 = 32.
				float_zone = Math.Floor( ( m + 180 ) / 6 ) + 1;
				//special cases (Norway)
				if ( latitude >= 56.0 && latitude < 64.0 && m >= 3.0 && m < 12.0 )
					float_zone = 32;
				// special cases (Svealbard)
				if ( latitude >= 72.0 && latitude < 84.0 )
					if ( m >= 0.0 && m < 9.0 )
						float_zone = 31;
				else if ( m >= 9.0 && m < 21.0 )
					float_zone = 33;
				else if ( m >= 21.0 && m < 33.0 )
					float_zone = 35;
				else if ( m >= 33.0 && m < 42.0 )
					float_zone = 37;
			}
			// Central meridian of the zone: zone 32 gives 31 * 6 - 180 + 3 = 9 degrees.
			double ZoneCM = ( float_zone - 1 ) * 6 - 180 + 3;
			double ZoneCM_rad = ZoneCM * 0.0174532925;

			double eccSquared = DATUM_E2 / ( 1.0 - DATUM_E2 );
			double N = DATUM_A / Math.Sqrt( 1.0 - DATUM_E2 * Math.Sin( x ) * Math.Sin( x ) );
			double T = Math.Tan( x ) * Math.Tan( x );
			double C = eccSquared * Math.Cos( x ) * Math.Cos( x );
			double A = Math.Cos( x ) * ( y - ZoneCM_rad );

			double M = DATUM_A * ( ( 1
			- DATUM_E2 / 4
			- 3 * DATUM_E2 * DATUM_E2 / 64
			- 5 * DATUM_E2 * DATUM_E2 * DATUM_E2 / 256 ) * x
			- ( 3 * DATUM_E2 / 8
			+ 3 * DATUM_E2 * DATUM_E2 / 32
			+ 45 * DATUM_E2 * DATUM_E2 * DATUM_E2 / 1024 ) * Math.Sin( 2 * x )
			+ ( 15 * DATUM_E2 * DATUM_E2 / 256 +
			45 * DATUM_E2 * DATUM_E2 * DATUM_E2 / 1024 ) * Math.Sin( 4 * x )
			- ( 35 * DATUM_E2 * DATUM_E2 * DATUM_E2 / 3072 ) * Math.Sin( 6 * x ) );

			// The constant 500000 is the false easting, keeping eastings positive on both sides of
			// the central meridian.
			easting = (double)( k0 * N
			* ( A + ( 1 - T + C ) * A * A * A / 6
			+ ( 5 - 18 * T + T * T + 72 * C - 58 * eccSquared ) * A * A * A * A * A / 120 )
			+ 500000.0 );

			northing = (double)( k0 * ( M + N * Math.Tan( x ) * ( A * A / 2 + ( 5 - T + 9 * C + 4 * C * C ) * A * A * A * A / 24
			+ ( 61
			- 58 * T
			+ T * T
			+ 600 * C
			- 330 * eccSquared ) * A * A * A * A * A * A / 720 ) ) );

			// Southern latitudes get the 10,000,000 m false northing so northings stay positive.
			if ( latitude < 0.0 )
				northing += 10000000;
		}

		/// <summary>
		/// Reads the first 2048 bytes of the calling assembly's file, finds the PE header through
		/// the offset stored at byte 60, and reads the linker's seconds-since-Unix-epoch value 8
		/// bytes into that header.
		/// </summary>
		static public DateTime RetrieveLinkerTimestamp()
		{
			const int c_PeHeaderOffset = 60;
			const int c_LinkerTimestampOffset = 8;
			string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;

			byte[] b = new byte[2048];
			System.IO.Stream s = null;

			try
			{
				s = new System.IO.FileStream( filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read );
				s.Read( b, 0, 2048 );
			}
			finally
			{
				if ( s != null )
				{
					s.Close();
				}
			}

			int i = System.BitConverter.ToInt32( b, c_PeHeaderOffset );
			int secondsSince1970 = System.BitConverter.ToInt32( b, i + c_LinkerTimestampOffset );
			DateTime dt = new DateTime( 1970, 1, 1, 0, 0, 0 );
			dt = dt.AddSeconds( secondsSince1970 );
			// Only whole hours of the current time zone's offset are added, turning the UTC stamp
			// into local time.
			dt = dt.AddHours( TimeZone.CurrentTimeZone.GetUtcOffset( dt ).Hours );
			return dt;
		}
	}
}
