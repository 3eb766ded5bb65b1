/*
 * Checks LaFocusStepSize titles: a step is shown in its own unit, rounded to four decimals
 * (1.23456 µm gives 1.2346 µm), and a null step gives an empty title.
 */
using Rendario.Applications.Perseus.Plugin.LA.ViewModels;
using Rendario.Types;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.LA.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FocusStepTitleShowsTheStepInItsUnitAndIsEmptyForNoStep()
        {
            Assert.Equal("500 nm", new LaFocusStepSize(new Length(500, LinearUnit.Nanometers)).Title);
            Assert.Equal("1.2346 µm", new LaFocusStepSize(new Length(1.23456, LinearUnit.Micrometers)).Title);
            Assert.Equal(string.Empty, new LaFocusStepSize(null).Title);
        }
    }
}
