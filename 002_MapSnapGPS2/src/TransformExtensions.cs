/*
 * Extension helpers for Silverlight-style transforms. They push points and rectangles through a
 * TransformGroup's children one at a time or in reverse, extract or invert a group's rotation,
 * wrap a group in scale changes, fold a scale into a matrix, and copy transform values between
 * instances.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace MapSnapGPS2
{
    public static class TransformExtensions
    {
        /// <summary>
        /// Applies the children in collection order, which is the order a TransformGroup uses.
        /// </summary>
        public static Point TransformUsingChildren(this TransformGroup group, Point p)
        {
            foreach (Transform t in group.Children)
                p = t.Transform(p);

            return p;
        }

        public static Point Centre(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        public static double DistanceTo(this Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        /// <summary>
        /// Each step returns an axis-aligned box. After a rotation, later steps work on that
        /// enlarged box.
        /// </summary>
        public static Rect TransformBoundsUsingChildren(this TransformGroup group, Rect r)
        {
            foreach (Transform t in group.Children)
                r = t.TransformBounds(r);

            return r;
        }

        /// <summary>
        /// Undoes the children from last to first using each child's Inverse, reversing
        /// TransformUsingChildren when every child is invertible.
        /// </summary>
        public static Point InverseTransformUsingChildren(this TransformGroup group, Point p)
        {
            for (int i = group.Children.Count - 1; i >= 0; --i)
            {
                var t = group.Children[i];
                p = t.Inverse.Transform(p);
            }

            return p;
        }

        /// <summary>
        /// Copies the first RotateTransform found into a new instance, and ignores any later ones.
        /// With no rotation, the result is angle 0 about (0,0).
        /// </summary>
        public static RotateTransform Rotation(this TransformGroup group)
        {
            double angle = 0; double CenterX = 0; double CenterY = 0;
            foreach (var t in group.Children)
            {
                if (t as RotateTransform != null)
                {
                    angle = (t as RotateTransform).Angle;
                    CenterX = (t as RotateTransform).CenterX;
                    CenterY = (t as RotateTransform).CenterY;
                    break;
                }
            }
            return new RotateTransform() { Angle = angle, CenterX = CenterX, CenterY = CenterY };
        }

        /// <summary>
        /// A new rotation with the angle negated about the same centre.
        /// </summary>
        public static RotateTransform ReverseRotation(this TransformGroup group)
        {
            var rotation = Rotation(group);
            rotation.Angle = -rotation.Angle;
            return rotation;
            
        }

        /// <summary>
        /// Builds a new group: scale by scaleFactor, the original children, then scale by
        /// 1/scaleFactor. With factor 2 and a translation T, a point p maps to (2p+T)/2 = p+T/2, so
        /// translations act divided by the factor.
        /// </summary>
        public static TransformGroup DownScale(this TransformGroup group, double scaleFactor)
        {
            TransformGroup newGroup = new TransformGroup();

            ScaleTransform scaleUp = new ScaleTransform()
            {
                CenterX = 0,
                CenterY = 0,
                ScaleX = scaleFactor,
                ScaleY = scaleFactor
            };

            ScaleTransform scaleDown = new ScaleTransform()
            {
                CenterX = 0,
                CenterY = 0,
                ScaleX = 1/scaleFactor,
                ScaleY = 1/scaleFactor
            };

            newGroup.Children.Add(scaleUp);

            foreach (var transform in group.Children)
                newGroup.Children.Add(transform);

            newGroup.Children.Add(scaleDown);

            return newGroup;
        }

        /// <summary>
        /// Replaces the matrix with the old matrix followed by scale. group.Value is read before
        /// the assignment. For example, a translation of (10,0) followed by a 2x scale becomes a
        /// translation of (20,0) with 2x scale.
        /// </summary>
        public static void ApplyScale(this MatrixTransform transform, ScaleTransform scale)
        {          
            TransformGroup group = new TransformGroup();
            group.Children.Add(transform);
            group.Children.Add(scale);
            transform.Matrix = group.Value;
        }

        /// <summary>
        /// Copies values into the target, which stays a separate object. A null source leaves the
        /// target unchanged.
        /// </summary>
        public static void Copy(this ScaleTransform transform, ScaleTransform source)
        {
            if (source == null)
                return;

            transform.CenterX = source.CenterX;
            transform.CenterY = source.CenterY;
            transform.ScaleX = source.ScaleX;
            transform.ScaleY = source.ScaleY;
        }

        /// <summary>
        /// Copies values into the target, which stays a separate object. A null source leaves the
        /// target unchanged.
        /// </summary>
        public static void Copy(this RotateTransform transform, RotateTransform source)
        {
            if (source == null)
                return;

            transform.Angle = source.Angle;
            transform.CenterX = source.CenterX;
            transform.CenterY = source.CenterY;
        }

        /// <summary>
        /// Copies values into the target, which stays a separate object. A null source leaves the
        /// target unchanged.
        /// </summary>
        public static void Copy(this TranslateTransform transform, TranslateTransform source)
        {
            if (source == null)
                return;

            transform.X = source.X;
            transform.Y = source.Y;
        }
    }
}
