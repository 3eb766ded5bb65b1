/*
 * Z-stack behavior for the mode with no stack: the constructor disables and collapses the
 * midpoint, start, end, planes and spacing fields of the given view model. Every Validate method
 * does nothing. Both validity checks report success with a null message, so no field edit is
 * corrected or rejected.
 */
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class NoZStackConfigBehavior : IZStackConfigBehavior
    {
        private readonly ZStackConfigViewModel vm;

        public NoZStackConfigBehavior(ZStackConfigViewModel vm)
        {
            this.vm = vm;
            vm.FocusMidpoint.IsEnabled = false;
            vm.FocusEnd.IsEnabled = false;
            vm.FocusStart.IsEnabled = false;
            vm.Planes.IsEnabled = false;
            vm.Spacing.IsEnabled = false;
            vm.FocusMidpoint.Visibility = Visibility.Collapsed;
            vm.FocusEnd.Visibility = Visibility.Collapsed;
            vm.FocusStart.Visibility = Visibility.Collapsed;
            vm.Planes.Visibility = Visibility.Collapsed;
            vm.Spacing.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With every field hidden and disabled there is nothing to reconcile, so edits pass
        /// through unchanged.
        /// </summary>
        public void ValidatePlanes()
        {
        }

        public void ValidateFocusStart()
        {
        }

        public void ValidateFocusEnd()
        {
        }

        public void ValidateFocusMidpoint()
        {
        }

        public void ValidateSpacing()
        {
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
