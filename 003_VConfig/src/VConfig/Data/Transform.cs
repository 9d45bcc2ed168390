/*
 * Holds a translation, rotation and scale as three child variables of one complex variable, and
 * converts between that triple and a SlimDX matrix. SetNames names the three children, adds them
 * to Variables and hides them from the treeview. After a clone, LinkVariables points the private
 * fields at the cloned children by name, so the properties act on the copies. SetTransform splits
 * a matrix into translation, per-row scale and an axis-angle rotation, and GetMatrix puts them
 * back together as scale, then rotation, then translation. Save and Load handle each child as a
 * nested XML element named after it.
 */
using System;
using System.Linq;
using System.Xml;
using Calbedex.Shared.Geometry3D;
using VConfigData;

namespace VConfig.Data
{
    public class Transform : VarInstanceComplexType
    {
        /// <summary>
        /// The setters copy into the existing child through SetValue and do not replace the field,
        /// so the object already in Variables is the one that changes.
        /// </summary>
        public Vec3 Translate { get { return _Translate; } set { _Translate.SetValue(value); } }
        public Quat Rotate { get { return _Rotate; } set { _Rotate.SetValue(value); } }
        public Vec3 Scale { get { return _Scale; } set { _Scale.SetValue(value); } }

        /// <summary>
        /// The defaults form the identity: zero translation, a zero angle about the Y axis and unit
        /// scale.
        /// </summary>
        private Vec3 _Translate = new Vec3(0, 0, 0);
        private Quat _Rotate = new Quat(new Vec3(0, 1, 0), 0);
        private Vec3 _Scale = new Vec3(1, 1, 1);
        private Vec3 TranslateReset = new Vec3();
        private Quat RotateReset = new Quat();
        private Vec3 ScaleReset = new Vec3();

        /// <summary>
        /// The ParentContainer setter adds this instance to the container while Name is still
        /// empty. SetNames then sets the name, and the Name setter checks it against the parent, so
        /// a clash can give a numbered name such as "Transform1".
        /// </summary>
        public Transform(IVarContainer parent_container)
        {
            ParentContainer = parent_container;
            SetNames();
        }

        /// <summary>
        /// VarInstance creates clones and loaded variables through the parameterless constructor by
        /// reflection, so this constructor must exist; SetNames fills Variables with default
        /// children that a clone later replaces.
        /// </summary>
        public Transform() { SetNames(); }

        /// <summary>
        /// Checks if the Transform is identity
        /// </summary>
        /// <returns></returns>
        public bool IsIdentity()
        {
            // Uses exact float comparison, and a zero angle counts as no rotation whatever the
            // axis is.
            return _Translate.Vec == new SlimDX.Vector3(0, 0, 0) && _Rotate.Angle == 0 && _Scale.Vec == new SlimDX.Vector3(1, 1, 1);
        }

        public override void LinkVariables()
        {
            base.LinkVariables();
            // The lookup names must match the names given in SetNames; otherwise the fields keep
            // pointing at children that are no longer in Variables.
            _Translate = (Vec3)Tools.FindVarInstance(Variables, "translate");
            _Scale = (Vec3)Tools.FindVarInstance(Variables, "scale");
            _Rotate = (Quat)Tools.FindVarInstance(Variables, "rotate");
        }

        public override object Clone()
        {
            // base.Clone builds the copy with the parameterless constructor and calls
            // LinkVariables, so no Transform-specific copying is needed here.
            Transform t = (Transform)base.Clone();
            return t;
        }

        /// <summary>
        /// Trace-based matrix to quaternion conversion. The branch divides by the largest of the
        /// trace and the diagonal terms to keep the divisor away from zero. Example: for the
        /// identity matrix tr = 3, S = sqrt(4)*2 = 4, W = 1, and X, Y and Z are 0.
        /// </summary>
        protected SlimDX.Quaternion QuaternionFromRotationMatrix(SlimDX.Matrix fmatrix)
        {
            //There are some quaternion functions in SlimDX but it was not what i was looking for.
            Double4x4 matrix = fmatrix.ToDouble4x4();
            SlimDX.Quaternion qu;
            double tr = matrix.M11 + matrix.M22 + matrix.M33;
            double S;
            if (tr > 0)
            {
                S = Math.Sqrt(tr + 1.0) * 2; // S=4*qw 
                qu.W = (float)S * 0.25f;
                S = 1 / S;
                qu.X = (float)((matrix.M23 - matrix.M32) * S);
                qu.Y = (float)((matrix.M31 - matrix.M13) * S);
                qu.Z = (float)((matrix.M12 - matrix.M21) * S);

            }
            else if ((matrix.M11 >= matrix.M22) && (matrix.M11 >= matrix.M33))
            {
                S = Math.Sqrt(1.0 + matrix.M11 - matrix.M22 - matrix.M33) * 2;
                double inv_S = 1 / S;
                qu.X = (float)S * 0.25f;
                qu.Y = (float)((matrix.M12 + matrix.M21) * inv_S);
                qu.Z = (float)((matrix.M13 + matrix.M31) * inv_S);
                qu.W = (float)((matrix.M23 - matrix.M32) * inv_S);
            }
            else if (matrix.M22 > matrix.M33)
            {
                S = Math.Sqrt(1.0 + matrix.M22 - matrix.M11 - matrix.M33) * 2;
                double inv_S = 1 / S;
                qu.X = (float)((matrix.M21 + matrix.M12) * inv_S);
                qu.Y = (float)S * 0.25f;
                qu.Z = (float)((matrix.M32 + matrix.M23) * inv_S);
                qu.W = (float)((matrix.M31 - matrix.M13) * inv_S);
            }
            else
            {
                S = Math.Sqrt(1.0 + matrix.M33 - matrix.M11 - matrix.M22) * 2;
                double inv_S = 1 / S;
                qu.X = (float)((matrix.M31 + matrix.M13) * inv_S);
                qu.Y = (float)((matrix.M32 + matrix.M23) * inv_S);
                qu.Z = (float)S * 0.25f;
                qu.W = (float)((matrix.M12 - matrix.M21) * inv_S);
            }
            return qu;
        }

        /// <summary>
        /// Sets transform of a matrix
        /// </summary>
        /// <param name="m">Matrix to set</param>
        public void SetTransform(SlimDX.Matrix m, bool clampRotation)
        {
            // SlimDX stores translation in the fourth row. Clearing it leaves only rotation and
            // scale in the upper 3x3.
            Translate.Vec = new SlimDX.Vector3(m.M41, m.M42, m.M43);
            m.M41 = 0;
            m.M42 = 0;
            m.M43 = 0;

            // Extract scale from matrix
            SlimDX.Vector3 scale = new SlimDX.Vector3();
            // Each scale factor is the length of one row, so a row (0, 2, 0) gives scale.X = 2.
            // Lengths are never negative, so a mirrored axis still comes out as a positive scale,
            // and a zero-length row makes the divisions below non-finite.
            scale.X = new SlimDX.Vector3(m.M11, m.M12, m.M13).Length();
            scale.Y = new SlimDX.Vector3(m.M21, m.M22, m.M23).Length();
            scale.Z = new SlimDX.Vector3(m.M31, m.M32, m.M33).Length();
                      
            // Remove scale from matrix
            SlimDX.Matrix fmNoScale = m;
            // Dividing each row by its length leaves unit rows, so the quaternion is built from
            // rotation alone.
            fmNoScale.M11 = m.M11 / scale.X;
            fmNoScale.M12 = m.M12 / scale.X;
            fmNoScale.M13 = m.M13 / scale.X;

            fmNoScale.M21 = m.M21 / scale.Y;
            fmNoScale.M22 = m.M22 / scale.Y;
            fmNoScale.M23 = m.M23 / scale.Y;

            fmNoScale.M31 = m.M31 / scale.Z;
            fmNoScale.M32 = m.M32 / scale.Z;
            fmNoScale.M33 = m.M33 / scale.Z;

            // Extract rotation from matrix
            SlimDX.Quaternion qu = SlimDX.Quaternion.RotationMatrix(fmNoScale);
            // Normalising first makes Axis and Angle describe a unit quaternion.
            qu.Normalize();
            SlimDX.Vector3 AxisOfRotation = qu.Axis;
            float AngleOfRotation = qu.Angle;
            
            // Components below 0.0001 snap to zero. If every component is below 0.01, the axis is
            // treated as undefined and replaced by Y with angle 0. Example: axis (0.00005, 0.9999,
            // 0.00002) becomes (0, 0.9999, 0) and is normalised to (0, 1, 0).
            if (clampRotation)
            {
                // Avoid horrible rotation interpretation errors
                if (Math.Abs(AxisOfRotation.X) < 0.0001)
                    AxisOfRotation.X = 0;
                if (Math.Abs(AxisOfRotation.Y) < 0.0001)
                    AxisOfRotation.Y = 0;
                if (Math.Abs(AxisOfRotation.Z) < 0.0001)
                    AxisOfRotation.Z = 0;

                if (Math.Abs(AxisOfRotation.X) < 0.01 && Math.Abs(AxisOfRotation.Y) < 0.01 && Math.Abs(AxisOfRotation.Z) < 0.01)
                {
                    AxisOfRotation = new SlimDX.Vector3(0, 1, 0);
                    AngleOfRotation = 0;
                }
            }

            // Set
            AxisOfRotation.Normalize();

            // Writes into the existing rotation axis, angle and scale objects, so the children in
            // Variables stay the same instances.
            Rotate.Axis.SetValue(new Vec3(AxisOfRotation));
            Rotate.Angle = AngleOfRotation;
            Scale.SetValue(new Vec3(scale));
        }

        public SlimDX.Matrix GetNoScaleMatrix()
        {
            // Same as GetMatrix without the scaling factor.
            return SlimDX.Matrix.RotationQuaternion(_Rotate.GetQuaternion()) * SlimDX.Matrix.Translation(_Translate.Vec);
        }

        public SlimDX.Matrix GetMatrix()
        {
            // SlimDX multiplies row vectors from the left, so this order applies scale first, then
            // rotation, then translation.
            return SlimDX.Matrix.Scaling(_Scale.Vec) * SlimDX.Matrix.RotationQuaternion(_Rotate.GetQuaternion()) * SlimDX.Matrix.Translation(_Translate.Vec);
        }

        public static SlimDX.Matrix GetMatrix(SlimDX.Vector3 scale, Quat rotate, SlimDX.Vector3 translate)
        {
            return SlimDX.Matrix.Scaling(scale) * SlimDX.Matrix.RotationQuaternion(rotate.GetQuaternion()) * SlimDX.Matrix.Translation(translate);
        }

        public void SaveState()
        {
        }

        public void LoadState()
        {
            _Translate = TranslateReset;
            _Rotate = RotateReset;
            _Scale = ScaleReset;
        }

        public override string ToString()
        {
            return "Translate" + Translate + ", Rotate" + Rotate + ", Scale" + Scale;
        }

        /// <summary>
        /// Each child goes into its own element named after the child. Load finds them with
        /// SelectSingleNode under the same names, so renaming a child breaks reading files written
        /// before the rename.
        /// </summary>
        public override void Save(XmlWriter writer)
        {
            WriteBasicAttributes(writer);
            SaveSingleVarInstance(Translate, writer);
            SaveSingleVarInstance(Rotate, writer);
            SaveSingleVarInstance(Scale, writer);
        }

        public override void Load(XmlNode node)
        {
            LoadBasicAttributes(node);
            LoadSingleVarInstance(Translate, node);
            LoadSingleVarInstance(Rotate, node);
            LoadSingleVarInstance(Scale, node);
        }

        /// <summary>
        /// These names are the keys that LinkVariables searches for after a clone.
        /// </summary>
        private void SetNames()
        {
            Name = "Transform";

            Translate.Name = "translate";
            Scale.Name = "scale";
            Rotate.Name = "rotate";

            Variables.Add(Translate);
            Variables.Add(Scale);
            Variables.Add(Rotate);

            _Translate.hide_in_treeview = true;
            _Rotate.hide_in_treeview = true;
            _Scale.hide_in_treeview = true;
        }
    }
}
