/*
 * Keeps a z-stack's focus start, focus end, plane count and spacing consistent when the stack is
 * defined by its two ends. The constructor hides and disables the midpoint field and shows and
 * enables the other four. Thickness is FocusEnd minus FocusStart, rounded to whole nanometres.
 * Changing either end may move the other end, then resets the midpoint and recomputes the plane
 * count from the current spacing. Changing the plane count derives the spacing as thickness
 * divided by planes minus one, while changing the spacing derives the plane count. ValidatePlanes
 * checks the spacing limits and ValidateSpacing the plane maximum before anything is assigned.
 */
using Rendario.Types;
using Maps.Plugins.ViewModels;
using System;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class AbsoluteZStackConfigBehavior : IZStackConfigBehavior
    {
        private readonly ZStackConfigViewModel vm;
        public AbsoluteZStackConfigBehavior(ZStackConfigViewModel vm)
        {
            this.vm = vm;

            // Set starting visibility
            vm.FocusMidpoint.Visibility = Visibility.Collapsed;
            vm.FocusEnd.Visibility = Visibility.Visible;
            vm.FocusStart.Visibility = Visibility.Visible;
            vm.Planes.Visibility = Visibility.Visible;
            vm.Spacing.Visibility = Visibility.Visible;

            //Set starting enabled state
            vm.FocusMidpoint.IsEnabled = false;
            vm.FocusEnd.IsEnabled = true;
            vm.FocusStart.IsEnabled = true;
            vm.Planes.IsEnabled = true;
            vm.Spacing.IsEnabled = true;
        }

        public void ValidatePlanes()
        {
            // One plane or fewer would give zero or negative gaps, so the divisor is held at 1;
            // with one plane the spacing equals the whole thickness. Example: start 10 µm, end 20
            // µm and 11 planes give 10 gaps and a spacing of 1000 nm.
            int gaps = vm.Planes.Value - 1;
            if (gaps <= 0)
            {
                gaps = 1;
            }


            Length spacing = GetThickness() / gaps;
            spacing = RoundToNanoMeter(spacing).Abs();

            string message;
            // IsPlanesValid repeats the same spacing calculation; on failure this throws before
            // Spacing is assigned, so the view model keeps its old spacing.
            if (!IsPlanesValid(out message))
            {
                throw new ValidationException(message);
            }

            vm.Spacing.Value = spacing;
        }

        public bool IsPlanesValid(out String errorMessage)
        {
            errorMessage = null;

            int gaps = vm.Planes.Value - 1;
            if (gaps <= 0)
            {
                gaps = 1;
            }


            Length spacing = GetThickness() / gaps;
            spacing = RoundToNanoMeter(spacing).Abs();

            // Both limits are inclusive: a spacing equal to Min or Max passes. The sign is dropped
            // before this test, so a stack whose end lies below its start is judged by its size
            // alone.
            if (spacing > vm.Spacing.Max || spacing < vm.Spacing.Min)
            {
                errorMessage = String.Format("Planes of {0} would push beyond the limits of Spacing: {1} to {2}.",
                    vm.Planes.Value, vm.Spacing.Min.ToString("0.00"), vm.Spacing.Max.ToString("0.00"));
            }

            return errorMessage == null;
        }

        private static Length RoundToNanoMeter(Length length)
        {
            // Rounds to the nearest whole nanometre with Math.Round's default midpoint rule, so
            // 1234.6 nm becomes 1235 nm.
            var nanometers = Math.Round(length.GetValue(LinearUnit.Nanometers), 0);
            return new Length(nanometers, LinearUnit.Nanometers);
        }

        public void ValidateFocusStart()
        {
            ValidateFocusChange(true);
        }

        public void ValidateFocusEnd()
        {
            ValidateFocusChange(false);
        }

        private void ValidateFocusChange(Boolean favorFocusStart)
        {
            Length thickness = GetThickness();
            // Length.Empty means one of the two focus values is missing, and then nothing is
            // adjusted.
            if (thickness != Length.Empty)
            {
                //Validate Thickness
                if (thickness.Abs() < vm.Spacing.Min)
                {
                    // The edited end stays put and the other end moves to exactly Spacing.Min
                    // away. Example: with Min 0.5 µm, start edited to 10 µm and end at 10.2 µm,
                    // the end becomes 10.5 µm.
                    if (favorFocusStart)
                    {
                        vm.FocusEnd.Value = vm.FocusStart.Value + vm.Spacing.Min;
                    }
                    else
                    {
                        vm.FocusStart.Value = vm.FocusEnd.Value - vm.Spacing.Min;
                    }

                    // Recomputed because an end just moved; the midpoint and plane count below
                    // need the new thickness.
                    thickness = GetThickness();
                }

                //Adjust midpoint
                vm.FocusMidpoint.Value = vm.FocusStart.Value + (thickness / 2.0);

                //Then, Adjust Planes
                int numPlanes = ZStackConfigViewModel.GetNumPlanes(thickness, vm.Spacing.Value);
                // Here the plane count is clamped into the allowed range rather than rejected,
                // unlike in ValidatePlanes and ValidateSpacing.
                if (numPlanes > vm.Planes.Max)
                {
                    numPlanes = vm.Planes.Max;
                }
                else if (numPlanes < vm.Planes.Min)
                {
                    numPlanes = vm.Planes.Min;
                }
                vm.Planes.Value = numPlanes;
            }
        }

        private Length GetThickness()
        {
            // Returns Length.Empty instead of a value when either end is unset; callers test for
            // it before using the thickness.
            if (vm.FocusEnd.Value != null && vm.FocusStart.Value != null)
            {
                var thickness = vm.FocusEnd.Value - vm.FocusStart.Value;
                return RoundToNanoMeter(thickness);
            }

            return Length.Empty;
        }

        public void ValidateFocusMidpoint()
        {
        }

        public void ValidateSpacing()
        {
            string message;
            var numPlanes = ZStackConfigViewModel.GetNumPlanes(GetThickness(), vm.Spacing.Value);
            if (!IsSpacingValid(out message))
            {
                throw new ValidationException(message);
            }

            // When too few planes fit, the spacing is halved, but not below its minimum, instead of
            // the planes being set. Each further call halves it again.
            if (numPlanes < vm.Planes.Min)
            {
                Length halved = vm.Spacing.Value / 2.0;
                vm.Spacing.Value = halved < vm.Spacing.Min ? vm.Spacing.Min : halved;
            }
            else
            {
                vm.Planes.Value = numPlanes;
            }
        }

        public bool IsSpacingValid(out String errorMessage)
        {
            errorMessage = null;
            var numPlanes = ZStackConfigViewModel.GetNumPlanes(GetThickness(), vm.Spacing.Value);
            if (numPlanes > vm.Planes.Max)
            {
                errorMessage = String.Format("Spacing of {0} would push beyond the limit of {1} Planes.",
                    vm.Spacing.Value.ToString("0.00"), vm.Planes.Max);
            }
            return errorMessage == null;
        }
    }
}
