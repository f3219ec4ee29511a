using System;
using System.Runtime.CompilerServices;
using System.Windows.Shapes;

namespace Imaging
{
    /// <summary>
    /// Sizes a <see cref="Shape"/>'s <see cref="Shape.StrokeThickness"/> from a caller-supplied
    /// scale factor so its apparent width stays roughly the same regardless of the scale factor
    /// (the display zoom, in practice).
    ///
    /// Each shape remembers the thickness it had when first seen; when its thickness has been
    /// changed by someone else since the last applied value, that becomes the new remembered base.
    /// </summary>
    internal static class StrokeScaler
    {
        /// <summary>
        /// Keyed weakly by shape, so the remembered thickness disappears with the shape and is
        /// never held onto by this table.
        /// </summary>
        private static readonly ConditionalWeakTable<Shape, StrokeState> _state = new();

        private sealed class StrokeState
        {
            public double OriginalThickness;
            public double AppliedThickness;
        }

        /// <summary>
        /// Sets <paramref name="shape"/>'s <see cref="Shape.StrokeThickness"/> to
        /// <c>max(minimum, originalThickness / scale)</c>, where <c>originalThickness</c> starts as the
        /// value currently set on <paramref name="shape"/>.
        /// </summary>
        public static void ApplyStrokeScale(Shape shape, double scale)
        {
            // A zero, negative or near-zero scale falls back to 1, which keeps the division
            // finite. A NaN scale is not caught by this test.
            if (scale <= 1e-6) scale = 1.0;
            // The factory runs only on the first call for a shape. NaN marks that nothing has been
            // applied yet, so the first call never mistakes the current value for an outside
            // change.
            var st = _state.GetValue(shape, static s => new StrokeState { OriginalThickness = s.StrokeThickness, AppliedThickness = double.NaN });
            // The thickness may have been changed elsewhere since the last applied value.
            if (!double.IsNaN(st.AppliedThickness) && Math.Abs(shape.StrokeThickness - st.AppliedThickness) > 1e-6)
                st.OriginalThickness = shape.StrokeThickness;
            // For example, a base of 2 at scale 4 gives 0.5; at scale 10 it would be 0.2, which
            // the 0.3 floor raises to 0.3.
            st.AppliedThickness = Math.Max(MinThickness, st.OriginalThickness / scale);
            shape.StrokeThickness = st.AppliedThickness;
        }

        /// <summary>
        /// Floor for the applied thickness, in DIPs.
        /// </summary>
        private const double MinThickness = 0.3;
    }
}
