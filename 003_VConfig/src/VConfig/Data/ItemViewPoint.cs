/*
 * Models an orbiting camera: a look-at point plus a yaw (Angle), a pitch (ViewAngle) and a
 * Distance, from which the eye position, look direction, view matrix and projection matrix are
 * worked out again on every read. The look-at point can follow a visual in DB.CurrentClassScene,
 * found by name only when InterestPoint or TrackObject is read. Each viewpoint sits under an
 * ItemFolder, and the Name setter turns away names already used by a sibling.
 * CalcProjMatAndFrustum writes the ortho sizes and view_frustum, which ZoomAll and the
 * orthographic branch of GetRay then read. SaveAll walks the folder tree recursively and writes
 * each viewpoint as XML attributes, which Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using SlimDX;
using Calbedex;
using VConfigData;
using VConfig.Graphics3D;
using VConfig.Data.TypeConverters;

namespace VConfig.Data
{
    /// <summary>
    /// Implements IFolder, so a viewpoint can sit among folder children and count in the sibling
    /// name check of the Name setter.
    /// </summary>
    public class ItemViewPoint : IFolder
    {
        // pos == LookAt - ViewDir * Distance
        public enum eProjType
        {
            PERSPECTIVE = 0,
            ORTHOGRAPHIC = 1
        }
        /// <summary>
        /// Defaults to PERSPECTIVE, the enum's zero value. OrthoMode is a bool view of this field.
        /// </summary>
        public eProjType ProjectionType;


        /// <summary>
        /// Holds state shared between calls: CalcProjMatAndFrustum sets its shape and ZoomAll sets
        /// its eye, target and up before testing whether the visuals fit.
        /// </summary>
        public Calbedex.ViewFrustum view_frustum = new Calbedex.ViewFrustum();

        /// <summary>
        /// Alpha 0 keeps the RGB of DB.ClearColor but makes it fully transparent.
        /// </summary>
        public System.Drawing.Color ClearColor = System.Drawing.Color.FromArgb(0, DB.ClearColor);

        /// <summary>
        /// The constructors replace these defaults with the DisplayOption planes, and the clamping
        /// setters apply to those values too.
        /// </summary>
        float _Near = 1f;
        float _Far = 50000.0f;

        // NOTICE: ViewPortMin/ViewPortMax are untested - use them do not alter them yet - use them as default values
        public Point2D ViewPortMin = new Point2D(-1, -1);
        public Point2D ViewPortMax = new Point2D(+1, +1);

        /// <summary>
        /// 90 degrees vertically. In perspective the frustum half-height at the near plane is
        /// tan(FOV/2)*Near, which is 1 for Near 1.
        /// </summary>
        public float FieldOfViewY = (float)Math.PI / 2.0f;

        Vector3 _lookat = new Vector3(0, 0, 0);
        /// <summary>
        /// An empty string means nothing is tracked. TrySetTrackerObject resets the name to empty
        /// when no visual matches it.
        /// </summary>
        string _trackingName = "";
        bool _keeptracking = true;
        string _hotkey = "";

        /// <summary>
        /// Only CalcProjMatAndFrustum computes these, and only in orthographic mode. Until it runs
        /// they hold whatever was last computed or copied by Assign.
        /// </summary>
        float m_ortho_size_x;
        float m_ortho_size_y;

        /// <summary>
        /// Cache of the visual found for _trackingName. It is cleared whenever the name or the
        /// look-at point is set.
        /// </summary>
        IVisual _trackingIVisual = null;
        float _viewangle;
        float _angle;
        float _distance;

        protected Vector3 _up = new Vector3(0, 1, 0);
        protected string name = "";

        protected ItemFolder _ParentFolder;

        #region constructor

        /// <summary>
        /// Gets the planes from DisplayOption, attaches to the folder, then tries in_name,
        /// in_name1, in_name2 and so on, sanitised by MakeNameValid, until the Name setter accepts
        /// one. The setter rejects invalid names and names a sibling already has. Example: "Top
        /// View" becomes "top_view", or "top_view1" if a sibling is already called "top_view".
        /// </summary>
        public ItemViewPoint(ItemFolder in_parent_folder, string in_name)
        {
            Near = Calbedex.DisplayOption.NearPlane;
            Far = Calbedex.DisplayOption.FarPlane;
            ParentFolder = in_parent_folder;
            if (ParentFolder != null)
                ParentFolder.MakeChild(this);
            int i = 0;
            while ( Name == "" )
            {
                Name = MakeNameValid( (i != 0 ? (in_name + i) : in_name) );
                i++;
            }
        }

        /// <summary>
        /// Copies the view settings and the tracking through the cloning Assign. It sets no parent
        /// folder, and the name stays empty.
        /// </summary>
        public ItemViewPoint(ItemViewPoint in_ivp)
        {
            Assign(in_ivp, true);
        }

        #region Create Factory methods

        public static ItemViewPoint VP_Reset(ItemFolder parent_folder)
        {
            // ViewAngle PI*0.1666 is about 30 degrees. With Distance 30, GetEyeFromAngles puts the
            // eye near (0, 15, 25.98) from the origin.
            ItemViewPoint ivp = new ItemViewPoint(parent_folder, "Perspective");
            ivp.ViewAngle = (float)Math.PI * 0.166666666f;
            ivp.Distance = 30;
            ivp.Angle = 0;
            ivp.InterestPoint = new Vector3(0, 0, 0);
            ivp.OrthoMode = false;
            ivp.KeepTracking = false;
            ivp.TrackObject = "";
            return ivp;
        }

        public static ItemViewPoint VP_TopView( ItemFolder parent_folder )
        {
            ItemViewPoint ivp = new ItemViewPoint(parent_folder, "Top View");
            // Stays just short of straight down. At exactly PI/2 the look direction would be
            // parallel to WorldUp (0,1,0), and the cross products in GetRealRight and LookAtRH
            // would be degenerate.
            ivp.ViewAngle = (float)Math.PI * 0.5f - 0.0001f;
            ivp.Distance = 30;
            ivp.Angle = 0;
            ivp.InterestPoint = new Vector3(0, 0, 0);
            ivp.OrthoMode = true;
            ivp.KeepTracking = false;
            ivp.TrackObject = "";
            return ivp;
        }
        #endregion

        /// <summary>
        /// Leaves the parent as null and the name empty. Only the clip planes are set.
        /// </summary>
        public ItemViewPoint()
        {
            // default values used by components where the contrusctor arguments need to be overwritten
            Near = Calbedex.DisplayOption.NearPlane;
            Far = Calbedex.DisplayOption.FarPlane;
        }

        #endregion

        #region properties

        [Browsable(false)]
        public float Near
        {
            get { return _Near; }
            set
            {
                // Out-of-range values are pinned to the bounds, so Near 0.01 is stored as 0.1 and
                // Near 500 as 100.
                _Near = clamp(value, 0.1f, 100.0f);
            }
        }

        [Browsable(false)]
        public float Far
        {
            get { return _Far; }
            set
            {
                // Far values below 30 are raised to 30.
                _Far = clamp(value, 30.0f, 100000000.0f);
            }
        }

        [Browsable(false)]
        public float ortho_size_x { get { return m_ortho_size_x; } }

        [Browsable(false)]
        public float ortho_size_y { get { return m_ortho_size_y; } }

        [Browsable(false)]
        public ItemFolder ParentFolder
        {
            // Setting null removes this object from the current parent's Children. Setting a
            // folder registers with it through MakeChild and does not itself remove the object
            // from an earlier parent.
            set
            {
                if (value == null)
                {
                    if ( _ParentFolder != null )
                        _ParentFolder.Children.Remove( this );
                }
                if (value != null)
                    value.MakeChild(this);

                _ParentFolder = value;
            }
            get
            {
                return _ParentFolder;
            }
        }

        [System.ComponentModel.Category("View")]
        public bool OrthoMode
        {
            get { return ProjectionType == eProjType.ORTHOGRAPHIC; }
            set { if (value) ProjectionType = eProjType.ORTHOGRAPHIC; else ProjectionType = eProjType.PERSPECTIVE; }
        }

        [System.ComponentModel.Category("View")]
        [System.ComponentModel.TypeConverter(typeof(Vector3Converter))]
        public Vector3 InterestPoint
        {
            get 
            {
                // Resolves a pending tracking name first. The tracked visual's position is used
                // only while that visual is placed; otherwise the stored point is returned. EyePos
                // and the matrices read this getter, so they follow the tracked object.
                TrySetTrackerObject( false ); // throwex = false

                if (_trackingIVisual != null && _trackingIVisual.IsPlaced.Value)
                    return _trackingIVisual.GetPosition();
                else
                    return _lookat; 
            }
            set 
            { 
                // Setting an explicit point ends tracking: both the cached visual and the tracking
                // name are cleared.
                _lookat = value; 
                _trackingIVisual = null;
                _trackingName = null;
            }
        }

        [System.ComponentModel.Category("Misc")]
        public string TrackObject
        {
            get
            {
                // Drops a cached visual that no longer has a parent container, then searches by
                // name again. Returns the live visual's name, or the stored name if none was
                // found.
                if ( _trackingIVisual != null && _trackingIVisual.ParentContainer == null ) // outdated (changed scene)
                    _trackingIVisual = null;
                TrySetTrackerObject( false ); // throwex = false
                return _trackingIVisual != null ? _trackingIVisual.Name : _trackingName;
            }
            set
            {
                // The name is resolved at once. If no visual in the current scene matches,
                // _trackingName ends up empty.
                _trackingName = value;
                _trackingIVisual = null; // update on next access - in case tracked visual is not loaded on viewpoint load from scene
                TrySetTrackerObject(true); // throwex = true
            }
        }

        /// <summary>
        /// set connection between tracked object name and tracked object
        /// </summary>
        private void TrySetTrackerObject(bool throwex)
        {
            // Runs only when nothing is cached, a name is set and a class scene with variables
            // exists. The first visual whose name matches wins. If none matches, the name is
            // cleared so later reads do not search again.
            if ( _trackingIVisual == null && _trackingName != "" && DB.CurrentClassScene != null && DB.CurrentClassScene.Variables != null )
            {
                // all IVisuals in scene
                List<IVisual> vl = new List<IVisual>();

                Tools.FindIVisuals( DB.CurrentClassScene.Variables, ref vl );

                // find a IVisual with name = _trackingName
                foreach (IVisual visual in vl)
                {
                    if (visual.Name == _trackingName)
                    {
                        _trackingIVisual = visual;
                        return;
                    }
                }
                _trackingName = "";
            }
        }

        [System.ComponentModel.Category("Misc")]
        public bool KeepTracking // keep track on object when viewpoint is changed
        {
            get { return _keeptracking; }
            set { _keeptracking = value; }
        }

        [System.ComponentModel.Category("Misc")]
        public string HotKey
        {
            get { return _hotkey; }
            set { _hotkey = value; }
        }

        [System.ComponentModel.Category("Misc")]
        [System.ComponentModel.DisplayName("Show Button")]
        public bool ButtonInFullScreen { get; set; }

        /// <summary>
        /// viewpoint angle in radians - rotate around right axis 
        /// </summary>
        [System.ComponentModel.Category("View")]
        public float ViewAngle
        {
            get { return _viewangle; }
            set { _viewangle = value; }
        }

        /// <summary>
        ///    angle about world up - in radians (pivots around interest point)
        /// </summary>
        [System.ComponentModel.Category("View")]
        public float Angle
        {
            get { return _angle; }
            set { _angle = value; }
        }

        /// <summary>
        ///    distance from the eye to the interest point
        /// </summary>
        [System.ComponentModel.Category("View")]
        public float Distance
        {
            get { return _distance; }
            set { _distance = value; }
        }

        #endregion

        /// <summary>
        /// With the default Near of 1 this gives 3.
        /// </summary>
        public float GetMinDistance()
        {
            // 3 * Near = avoid nearplane issue
            return Near * 3;
        }

        [Browsable(false)]
        public Vector3 WorldUp
        {
            // Stored normalised, so a setter value of (0,2,0) is kept as (0,1,0).
            set
            {
                _up = value;
                _up.Normalize();
            }

            get
            {
                return _up;
            }
        }

        /// <summary>
        /// In this right-handed setup, looking along -Z with up +Y gives right = (1,0,0).
        /// </summary>
        public Vector3 GetRealRight()
        {
            return Vector3.Normalize(Vector3.Cross(LookDir, WorldUp));
        }
            
        /// <summary>
        /// Right and LookDir are unit length and perpendicular, so the result is unit length
        /// without normalising. With the example above it is (0,1,0).
        /// </summary>
        public Vector3 GetRealUp()
        {
            return Vector3.Cross(GetRealRight(), LookDir);
        }

        float clamp(float in_val, float in_min, float in_max)
        {
            // Swaps reversed bounds, so clamp(v, 10, 1) behaves like clamp(v, 1, 10).
            if (in_max < in_min)
            {
                float t = in_max;
                in_max = in_min;
                in_min = t;
            }
            return Math.Min(in_max, Math.Max(in_min, in_val));
        }

        #region update angles from position on focus point

        #region View Math helpers

        /// <summary>
        /// Inverse of GetEyeFromAngles: pitch is asin(dy/dist) and yaw is atan2(dx, dz). An eye at
        /// (0,0,30) from the look-at point gives dist 30, angle 0, viewangle 0. If eye and look-at
        /// point coincide, dist is 0 and the pitch becomes NaN.
        /// </summary>
        public static void GetAnglesFromEye(Vector3 in_lookat, Vector3 in_eye, out float out_dist, out float out_angle, out float out_viewangle)
        {
            Vector3 v = in_eye - in_lookat;
            out_dist = (v).Length();
            out_viewangle = (float)Math.Asin(v.Y / out_dist);
            out_angle = (float)Math.Atan2(v.X, v.Z);
        }

        /// <summary>
        /// Spherical coordinates around the look-at point: yaw turns in the XZ plane starting from
        /// +Z, and pitch raises the eye towards +Y. Angle 0, pitch 0 and dist 30 give lookat +
        /// (0,0,30).
        /// </summary>
        public static Vector3 GetEyeFromAngles(Vector3 in_lookat, float in_dist, float in_angle, float in_viewangle)
        {
            float radcos = (float)Math.Cos(in_viewangle);
            Vector3 v = new Vector3((float)Math.Sin(in_angle) * radcos, (float)Math.Sin(in_viewangle), (float)Math.Cos(in_angle) * radcos);
            return in_lookat + (v) * in_dist;
        }

        /// <summary>
        /// Computed on every read through InterestPoint, so it moves with a tracked visual.
        /// </summary>
        [Browsable(false)]
        public Vector3 EyePos { get { return GetEyeFromAngles(InterestPoint, Distance, Angle, ViewAngle); } }

        /// <summary>
        /// Its length equals Distance, because it runs from the eye back to the look-at point.
        /// </summary>
        [Browsable(false)]
        public Vector3 LookVector { get { return InterestPoint - EyePos; } }

        [Browsable(false)]
        public Vector3 LookDir { get { return Vector3.Normalize(LookVector); } }

        #endregion
        #endregion

        #region ViewPoint maintain methods

        /// <summary>
        /// Detaches from the parent folder's Children.
        /// </summary>
        public void Dispose()
        {
            ParentFolder = null;
        }

        /// <summary>
        /// Copies the view parameters but not Name, HotKey, ButtonInFullScreen, the parent, the
        /// viewport bounds or ClearColor. InterestPoint is set first because its setter clears
        /// tracking. The TrackObject assignment afterwards then restores tracking when wanted,
        /// using the KeepTracking value just copied.
        /// </summary>
        public void Assign(ItemViewPoint in_ivp)
        {
            // don't clone tracking object
            InterestPoint = in_ivp.InterestPoint;
            WorldUp = in_ivp.WorldUp;
            ViewAngle = in_ivp.ViewAngle;
            Distance = in_ivp.Distance;
            Angle = in_ivp.Angle;
            OrthoMode = in_ivp.OrthoMode;
            m_ortho_size_x = in_ivp.m_ortho_size_x;
            m_ortho_size_y = in_ivp.m_ortho_size_y;
            FieldOfViewY = in_ivp.FieldOfViewY;
            KeepTracking = in_ivp.KeepTracking;
            TrackObject = in_ivp._trackingIVisual != null && KeepTracking ? in_ivp.TrackObject : ""; // copying trackingobject if cloning is dangerous
            Near = in_ivp.Near;
            Far = in_ivp.Far;
        }

        public void Assign(ItemViewPoint in_ivp, bool clone)
        {
            // assign clone is called by cloning components that may also need to clone assigned trackings object since both viewpoints are in the same scene
            // usually when copying two networks there are two networkviewpoints so the trackingobject reference will be outdated and the client unable to identify
            Assign(in_ivp);
            if (clone)
            {
                TrackObject = in_ivp._trackingIVisual != null ? in_ivp.TrackObject : "";
            }
        }

        /// <summary>
        /// The constructor cannot reuse this viewpoint's name while it is a sibling, so a copy of
        /// "top_view" becomes "top_view1".
        /// </summary>
        public ItemViewPoint Clone()
        {
            ItemViewPoint copy = new ItemViewPoint(ParentFolder, Name);
            copy.Assign(this, true);
            return copy;
        }

        /// <summary>
        /// Returns false and changes nothing when one endpoint is orthographic and the other is
        /// not. Assign(b) first copies b's settings that are not interpolated, such as WorldUp,
        /// projection and KeepTracking. The interpolated values then overwrite the rest, and
        /// setting InterestPoint ends any tracking.
        /// </summary>
        public bool Lerp(ItemViewPoint a, ItemViewPoint b, float t)
        {
            if (a.OrthoMode != b.OrthoMode)
                return false;

            if (t <= 0.0f)
                Assign(a);
            else if (t >= 1.0f)
                Assign(b);
            else
            {
                Assign(b);

                float _2_PI = 2.0f * (float)Math.PI;
                // In C# % keeps the sign of the left operand, so negative angles stay in (-2PI,
                // 0].
                float a_angle = a.Angle % _2_PI;
                float b_angle = b.Angle % _2_PI;

                float a_viewangle = a.ViewAngle % _2_PI;
                float b_viewangle = b.ViewAngle % _2_PI;

                // Shifts b by one turn so the blend takes the short way round. Example: a=0.1 and
                // b=6.1 become b=-0.183, so t=0.5 gives about -0.04 instead of 3.1.
                if (b_angle > a_angle + _2_PI / 2.0f)
                    b_angle -= _2_PI;
                if (b_angle < a_angle - _2_PI / 2.0f)
                    b_angle += _2_PI;

                if (b_viewangle > a_viewangle + _2_PI / 2.0f)
                    b_viewangle -= _2_PI;
                if (b_viewangle < a_viewangle - _2_PI / 2.0f)
                    b_viewangle += _2_PI;

                float u = 1.0f - t;

                Angle = a_angle * u + b_angle * t;
                ViewAngle = a_viewangle * u + b_viewangle * t;
                Distance = a.Distance * u + b.Distance * t;
                InterestPoint = Vector3.Lerp(a.InterestPoint, b.InterestPoint, t);
                FieldOfViewY = a.FieldOfViewY * u + b.FieldOfViewY * t;
                // Blended clip planes still go through the clamping setters.
                Near = a.Near * u + b.Near * t;
                Far = a.Far * u + b.Far * t;
            }
            return true;
        }

        #endregion
       
        #region name

        [System.ComponentModel.Category("Misc")]
        public string Name
        {
            get { return name; }
            // Rejection is silent: invalid names, and names any sibling IFolder already has, leave
            // the name unchanged. This object counts as a sibling of itself, so setting its own
            // current name again is ignored. The constructor detects rejection by Name staying
            // empty.
            set
            {
                if (!Tools.IsValidName2(value))
                    return;
                if (ParentFolder != null)
                {
                    int valuecount = 0;
                    foreach (object o in ParentFolder.Children)
                    {
                        IFolder folder = o as IFolder;
                        if ( folder != null && folder.Name == value )
                            valuecount++;
                    }
                    if (valuecount > 0)
                        return;
                }
                name = value;
            }
        }

        [Browsable(false)]
        public string NameWithHotKey
        {
            // For example, "top_view [F2]". Without a hot key it is just the name.
            get { return name + (HotKey != "" ? " [" + HotKey + "]" : ""); }
        }

        #endregion

        /// <summary>
        /// Lowercases the name, turns every character outside a-z, 0-9 and _ into _, and turns a
        /// leading digit into _. For example, "3D cam" becomes "_d_cam". An empty name is returned
        /// unchanged.
        /// </summary>
        protected static string MakeNameValid(string in_name)
        {
            if (in_name.Length == 0)
                return in_name;
            char[] chars = in_name.ToLower().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (i == 0 && c >= '0' && c <= '9')
                    chars[i] = '_';

                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_')
                    chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>
        /// view point can be orthographic or perspective.
        /// Use this function for hit testing, etc. to get a ray from screen space into 3D space
        /// </summary>
        public void GetRay(int x, int y, int width, int height, out Vector3 dir, out Vector3 orig)
        {
            // don't throw 

            switch (ProjectionType)
            {
                // Orthographic rays are parallel to LookDir. Only the origin moves, across the
                // view plane in proportion to the cached ortho sizes. Pixel x=width maps to x_pos
                // +1, which is half of ortho_size_x to the right. y is subtracted because screen y
                // grows downwards.
                case eProjType.ORTHOGRAPHIC:
                    {
                        Vector3 origin = EyePos;
                        Vector3 right = GetRealRight();
                        Vector3 up = GetRealUp();
                        Vector3 direction = LookDir;

                        float x_pos = (float)x / width  * 2.0f - 1.0f;
                        float y_pos = (float)y / height * 2.0f - 1.0f;

                        orig = origin + x_pos * right * ortho_size_x * 0.5f - y_pos * up * ortho_size_y * 0.5f;
                        dir = direction;
                    } return;
                // A perspective ray comes from the current view and projection matrices with an
                // identity world matrix. GetProjectionMatrix also refreshes the frustum and ortho
                // sizes.
                case eProjType.PERSPECTIVE:
                default:
                    {
                        Matrix matview = GetViewMatrix();
                        float aspect = (float)width / (float)height;
                        Matrix matproj = GetProjectionMatrix(aspect);

                        ViewerCommon.GetPickRay(x, y, width, height, matproj, matview, SlimDX.Matrix.Identity, out dir, out orig);
                    } return;
            }
        }

        /// <summary>
        /// Joins the local boxes of all visuals, each turned by its in-plane Y rotation and moved
        /// to its position. It then searches for a Distance at which view_frustum contains every
        /// visual. If no visual has a valid box, nothing changes.
        /// </summary>
        public void ZoomAll(List<IVisual> visuals, float view_aspectratio)
        {
            AABBox bbox = new AABBox();
            foreach (IVisual visual in visuals)
            {
                AABBox b = visual.GetLocalAABBox();
                if (b.IsValid())
                    bbox.ExpandTransformed(b, SlimDX.Matrix.RotationY(visual.GetRotationInPlane()) * SlimDX.Matrix.Translation(visual.GetPosition()));
            }

            if (!bbox.IsValid())
                return;

            Vector3 boxcenter = bbox.GetCenter();
            Vector3 viewdir = LookDir;
            if (viewdir.Y != 0.0f)
                InterestPoint = boxcenter + viewdir * ((InterestPoint.Y - boxcenter.Y) / viewdir.Y); // LookAt pos on viewplane that goes through the BBOX
            else
                InterestPoint = boxcenter; // horizontal view: look at the BBOX center
            // Sets the frustum shape before the loop. In orthographic mode the sizes depend on the
            // eye distance, so the loop computes them again on every pass.
            CalcProjMatAndFrustum(view_aspectratio);
            // Starts at the box radius with a step of half of it. For a radius of 10, the first
            // step is 5.
            Distance = bbox.GetRadius();
            float bb = Distance * 0.5f;

            // Bisection-like search: while everything fits, the camera moves in by the step and
            // the step halves; when something falls outside, it moves out by the step. It stops
            // once the step is below 5% of Distance, or after 100 passes.
            for (int i = 0; i < 100; i++)
            {
                if (ProjectionType == eProjType.ORTHOGRAPHIC)
                {
                    CalcProjMatAndFrustum(view_aspectratio);
                }
                view_frustum.SetView(EyePos.ToDouble3(), InterestPoint.ToDouble3(), WorldUp.ToDouble3());
                if (view_frustum.IsAllIncluded(visuals))
                {
                    if (bb < Distance * (float)0.05)
                    {
                        break;
                    }
                    else
                        Distance -= bb;
                    bb *= 0.5f;
                }
                else
                {
                    Distance += bb;
                }
            }
        }

        /// <summary>
        /// In orthographic mode both extents scale with the current eye distance. The axis along
        /// the shorter screen side is narrowed through the aspect ratio. Example: FOV PI/2, aspect
        /// 2 and distance 30 give x = 30 and y = sin(PI/4)*30, about 21.2.
        /// </summary>
        protected void CalcProjMatAndFrustum(float view_aspectratio)
        {
            switch (ProjectionType)
            {
                case eProjType.ORTHOGRAPHIC:
                    {
                        if (view_aspectratio < 1.0)
                        {
                            m_ortho_size_x = (float)Math.Sin(view_aspectratio * FieldOfViewY) * LookVector.Length() ;
                            m_ortho_size_y = (float)Math.Sin(FieldOfViewY) * LookVector.Length() ;
                        }
                        else
                        {
                            m_ortho_size_x = (float)Math.Sin(FieldOfViewY) * LookVector.Length() ;
                            m_ortho_size_y = (float)Math.Sin(FieldOfViewY / view_aspectratio) * LookVector.Length() ;
                        }

                        view_frustum.SetOrtho( ortho_size_x, ortho_size_y, Near, Far );
                    }
                    break;
                case eProjType.PERSPECTIVE:
                    {
                        // Perspective extents at the near plane are scaled by the viewport bounds.
                        // With the default -1..1 bounds, FOV PI/2, Near 1 and aspect 1.5, the
                        // frustum spans x +/-1.5 and y +/-1.
                        float top = (float)(Math.Tan(FieldOfViewY / 2.0f) * Near);
                        view_frustum.SetFrustum(
                            ViewPortMin.X * top * view_aspectratio,
                            ViewPortMax.X * top * view_aspectratio,
                            ViewPortMin.Y * top,
                            ViewPortMax.Y * top,
                            Near,
                            Far);
                    } break;
            }
        }

        /// <summary>
        /// Calls CalcProjMatAndFrustum first, so the ortho sizes and view_frustum match the matrix
        /// returned.
        /// </summary>
        public Matrix GetProjectionMatrix(float view_aspectratio)
        {
            CalcProjMatAndFrustum(view_aspectratio);
            switch (ProjectionType)
            {
                case eProjType.ORTHOGRAPHIC:
                    // The orthographic matrix uses a fixed depth range of 0 to 25000 rather than
                    // Near and Far.
                    return Matrix.OrthoRH( ortho_size_x, ortho_size_y, /*Near/*default SlimDX*/ 0.0f, 25000.0f /*Far*/);
                case eProjType.PERSPECTIVE:
                    {
                        float top    = (float)Math.Tan(FieldOfViewY / 2.0f) * Near;
                        float right = top * view_aspectratio;
                        return Matrix.PerspectiveOffCenterRH(
                            ViewPortMin.X * right,
                            ViewPortMax.X * right,
                            ViewPortMin.Y * top,
                            ViewPortMax.Y * top,
                            Near,
                            Far);
                    }
                default:
                    // Reached only for an eProjType value outside the two declared members.
                    throw new Exception("internal error - unknown projection type");
            }
        }

        private void SetupProjectionMatrix(float view_aspectratio)
        {
            // Replaces only the renderer's projection. The view and world matrices are left
            // unchanged.
            DB.SceneRenderer.Projection = GetProjectionMatrix(view_aspectratio);
        }

        public Matrix GetViewMatrix()
        {
            // Goes through EyePos and InterestPoint, so a tracked visual moves the view as well.
            return Matrix.LookAtRH(EyePos, InterestPoint, WorldUp);
        }

        protected void GetMatrices(float view_aspectratio, ref Matrix matworld, ref Matrix matview, ref Matrix matproj)
        {
            matworld = Matrix.Identity;
            matview = GetViewMatrix();
            matproj = GetProjectionMatrix(view_aspectratio);
        }


        public void SetupViewMatrix()
        {
            DB.SceneRenderer.View = GetViewMatrix();
        }

        /// <summary>
        /// Sets the world matrix to identity and writes all three matrices to DB.SceneRenderer.
        /// Computing the projection also refreshes the frustum.
        /// </summary>
        public void SetupMatrices(float view_aspectratio)
        {
            Matrix matworld = new Matrix();
            Matrix matview = new Matrix();
            Matrix matproj = new Matrix();
            GetMatrices(view_aspectratio, ref matworld, ref matview, ref matproj);
            DB.SceneRenderer.World = matworld;
            DB.SceneRenderer.View = matview;
            DB.SceneRenderer.Projection = matproj;
        }

        /// <summary>
        /// Depth-first walk: each viewpoint becomes its own Viewpoint element, and subfolders are
        /// walked in place without an element of their own.
        /// </summary>
        public static void SaveAll(XmlWriter writer, ItemFolder root_folder)
        {
            foreach (object o in root_folder.Children)
            {
                if (o is ItemViewPoint)
                {
                    writer.WriteStartElement("Viewpoint");
                    ((ItemViewPoint)o).Save(writer);
                    writer.WriteEndElement();
                }
                else if (o is ItemFolder)
                {
                    SaveAll(writer, (ItemFolder)o); // recursively
                }
            }
        }

        /// <summary>
        /// Writes attributes onto the element the caller has open, and needs a parent folder.
        /// Floats use DB.nfi so Load can read them back. Near, Far, WorldUp and FieldOfViewY are
        /// not written.
        /// </summary>
        public void Save(XmlWriter writer)
        {
            writer.WriteAttributeString("ParentFolderName", ParentFolder.Name );
            writer.WriteAttributeString("ParentFolder", ParentFolder.guid.ToString() );
            writer.WriteAttributeString("ViewAngle", ViewAngle.ToString( DB.nfi ) );
            writer.WriteAttributeString("Distance", Distance.ToString( DB.nfi ) );
            writer.WriteAttributeString("Angle", Angle.ToString( DB.nfi ) );
            writer.WriteAttributeString("OrthoMode", OrthoMode.ToString() );
            writer.WriteAttributeString("Name", Name);
            ToolsIO.WriteVector3(writer, "Lookat", InterestPoint);
            writer.WriteAttributeString("TrackObject", TrackObject);
            writer.WriteAttributeString("KeepTracking", KeepTracking.ToString());
            writer.WriteAttributeString("HotKey", HotKey);
            writer.WriteAttributeString("ButtonInFullScreen", ButtonInFullScreen.ToString());
        }

        /// <summary>
        /// Loads viewpoint attributes from xml node
        /// </summary>
        /// <param name="node">node (element) in xml-tree</param>
        /// <param name="scene">scene for this viewpoint - used to lookup parent folder</param>
        public void Load(XmlNode node, Scene scene)
        {
            Guid ParentFolderID = new Guid(node.Attributes["ParentFolder"].Value);
            // The parent is looked up by GUID within the scene's viewpoint folders.
            ParentFolder = Tools.FindFolder(scene.folder_viewpoints, ParentFolderID); // used to be node.Attributes["ParentFolderName"].Value but changed since attribute will not be unique
            ViewAngle = ToolsIO.GetFloatValue(node, "ViewAngle");
            Distance = ToolsIO.GetFloatValue(node, "Distance");
            Angle = ToolsIO.GetFloatValue(node, "Angle");
            OrthoMode = ToolsIO.GetBoolValue(node, "OrthoMode");
            // Set before the tracking name, because this setter clears _trackingName.
            InterestPoint = ToolsIO.GetVector3(node, "Lookat");
            // Set after the parent, so the uniqueness check runs against the new siblings. A
            // rejected name keeps the current one.
            Name = ToolsIO.GetStringValue(node, "Name");
            // The field is assigned directly, so lookup is deferred until the first read instead
            // of being resolved and possibly cleared now.
            _trackingName = ToolsIO.GetStringValue(node, "TrackObject");
            KeepTracking = ToolsIO.GetBoolValue(node, "KeepTracking");
            HotKey = ToolsIO.GetStringValue(node, "HotKey");
            ButtonInFullScreen = ToolsIO.GetBoolValue(node, "ButtonInFullScreen");
        }
    }
}
