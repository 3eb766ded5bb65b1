/*
 * Z-stack behavior for the relative mode: only midpoint, planes and spacing are shown and
 * editable, and focus start and end are derived so the stack is centred on the midpoint. Edits to
 * planes or midpoint keep the plane count and recompute the spacing. Edits to spacing keep the
 * spacing and recompute the plane count. In both cases the span is clipped to FocusStart.Min and
 * FocusEnd.Max, and both validity checks always succeed.
 */
using System.Windows;

using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class RelativeZStackConfigBehavior : IZStackConfigBehavior
    {
        private readonly ZStackConfigViewModel vm;

        public RelativeZStackConfigBehavior(ZStackConfigViewModel vm)
        {
            this.vm = vm;
            vm.FocusStart.Visibility = Visibility.Collapsed;
            vm.FocusEnd.Visibility = Visibility.Collapsed;
            vm.FocusMidpoint.Visibility = Visibility.Visible;
            vm.Planes.Visibility = Visibility.Visible;
            vm.Spacing.Visibility = Visibility.Visible;
            vm.FocusMidpoint.IsEnabled = true;
            vm.FocusEnd.IsEnabled = false;
            vm.FocusStart.IsEnabled = false;
            vm.Planes.IsEnabled = true;
            vm.Spacing.IsEnabled = true;
        }

        public void ValidatePlanes()
        {
            ValidateWithPlanesAsPriority();
        }

        private void ValidateWithPlanesAsPriority()
        {
            // Example: 11 planes, 2 µm spacing and a 10 µm midpoint give a 20 µm span, start 0 and
            // end 20. If FocusEnd.Max is 16, the end becomes 16, the span 12 and the start 4, so
            // the spacing becomes 12 / 10 = 1.2 µm.
            Length dist = (vm.Planes.Value - 1) * vm.Spacing.Value;

            Length startValue = vm.FocusMidpoint.Value - dist / 2; 
            // Each clip shrinks the span symmetrically about the midpoint, so the midpoint stays
            // the centre of the stack.
            if (startValue < vm.FocusStart.Min)
            {
                startValue = vm.FocusStart.Min;
                dist = (vm.FocusMidpoint.Value - startValue) * 2;
            }
            
            var endValue = vm.FocusMidpoint.Value + dist / 2;
            if (endValue > vm.FocusEnd.Max)
            {
                endValue = vm.FocusEnd.Max;
                dist = (endValue - vm.FocusMidpoint.Value) * 2;
                startValue = vm.FocusMidpoint.Value - dist / 2;
            }

            vm.FocusEnd.Value = endValue;
            vm.FocusStart.Value = startValue;

            int planes = vm.Planes.Value - 1;
            // A single plane gives a zero divisor; using 1 keeps the division defined, and the
            // spacing becomes the span, which is then zero.
            if (planes == 0)
            {
                planes = 1;
            }
            Length spacing = dist / planes;
            if (spacing > vm.Spacing.Max)
            {
                spacing = vm.Spacing.Max;
            }

            // Spacing is clamped to its own limits after the division. Capped at its maximum,
            // Planes × Spacing may fall short of the written span; raised to its minimum, the
            // planes are cut to fit the span, so the stack stays within the focus limits.
            if (spacing < vm.Spacing.Min)
            {
                spacing = vm.Spacing.Min;
                vm.Planes.Value = ZStackConfigViewModel.GetNumPlanes(dist, spacing);
            }

            vm.Spacing.Value = spacing;
        }

        /// <summary>
        /// Start and end are hidden and derived in this mode, so there is no edit of theirs to
        /// reconcile.
        /// </summary>
        public void ValidateFocusStart()
        {
        }

        public void ValidateFocusEnd()
        {
        }

        public void ValidateFocusMidpoint()
        {
            ValidateWithPlanesAsPriority();
        }

        public void ValidateSpacing()
        {
            // Applies the same span clipping as above, but the spacing stays as entered and the
            // plane count is recomputed from the clipped span; Spacing itself is never written
            // here.
            Length dist = (vm.Planes.Value - 1) * vm.Spacing.Value;
            
            int planes = vm.Planes.Value;

            Length startValue = vm.FocusMidpoint.Value - dist / 2; // too wide height-wise
            if (startValue < vm.FocusStart.Min)
            {
                startValue = vm.FocusStart.Min;
                dist = (vm.FocusMidpoint.Value - startValue) * 2;

                planes = ZStackConfigViewModel.GetNumPlanes(dist, vm.Spacing.Value);
            }

            var endValue = vm.FocusMidpoint.Value + dist / 2;
            if (endValue > vm.FocusEnd.Max)
            {
                endValue = vm.FocusEnd.Max;
                dist = (endValue - vm.FocusMidpoint.Value) * 2;
                startValue = vm.FocusMidpoint.Value - dist / 2;

                planes = ZStackConfigViewModel.GetNumPlanes(dist, vm.Spacing.Value);
            }

            vm.FocusEnd.Value = endValue;
            vm.FocusStart.Value = startValue;
            // Assigned even when unchanged, since NumberFieldViewModel's setter ignores equal
            // values.
            vm.Planes.Value = planes;
        }

        public bool IsSpacingValid(out string errorMessage)
        {
            errorMessage = null;
            return true;
        }

        public bool IsPlanesValid(out string errorMessage)
        {
            errorMessage = null;
            return true;
        }
    }
}
