/*
 * Checks what CompassControl shows once its template is applied. Each test sets HeadingAngle,
 * RotateType or ThemeRenderMode, then reads named template parts (transforms, runs and elements)
 * from the template root that VisualTreeHelper returns. xUnit makes a new instance of the class
 * for each test, so every test starts from a fresh control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CompassLibrary;
using Xunit;

namespace CompassLibrary.Tests
{
    public class CompassControlTests
    {
        private readonly CompassControl control = new CompassControl();

        /// <summary>
        /// Looks a name up in the applied template's name scope, so ApplyTemplate must run first,
        /// as each test does; the cast fails if the part has another type.
        /// </summary>
        private T Part<T>(string name)
        {
            return (T)((FrameworkElement)VisualTreeHelper.GetChild(control, 0)).FindName(name);
        }

        private double Rotation(string transformName)
        {
            return Part<CompositeTransform>(transformName).Rotation;
        }

        private string Text(string runName)
        {
            return Part<Run>(runName).Text;
        }

        [Fact]
        public void NeedleModeTurnsTheNeedle()
        {
            control.ApplyTemplate();
            // No RotateType is set, so this checks the control's default mode.
            control.HeadingAngle = 100;

            Assert.Equal(100, Rotation("PinCompositeTransform"));
            Assert.Equal(0, Rotation("FaceCompositeTransform"));
            Assert.Equal("100", Text("DegreeText"));
            Assert.Equal("N", Text("DirectionText"));
            Assert.Equal(Visibility.Visible, Part<UIElement>("NeedleElement").Visibility);
        }

        [Fact]
        public void FaceModeTurnsTheFaceAndHidesTheNeedle()
        {
            control.ApplyTemplate();
            control.HeadingAngle = 100;
            control.RotateType = CompassRotateType.RotateFace;

            Assert.Equal(100, Rotation("FaceCompositeTransform"));
            Assert.Equal(0, Rotation("PinCompositeTransform"));
            // In face mode the degree text is 360 minus the heading: a heading of 100 shows 260,
            // which the direction text names W.
            Assert.Equal("260", Text("DegreeText"));
            Assert.Equal("W", Text("DirectionText"));
            Assert.Equal(Visibility.Collapsed, Part<UIElement>("NeedleElement").Visibility);
        }

        /// <summary>
        /// The cases sit on either side of 22.5°, midway between N and NE: 338 shows 360 - 338 =
        /// 22, nearer N, and 293 shows 67, which is 22 from NE and 23 from E.
        /// </summary>
        [Theory]
        [InlineData(338, "22", "N")]
        [InlineData(293, "67", "NE")]
        public void DirectionTextNamesTheNearestPoint(double headingAngle, string degreeText, string directionText)
        {
            control.ApplyTemplate();
            control.RotateType = CompassRotateType.RotateFace;
            control.HeadingAngle = headingAngle;

            Assert.Equal(degreeText, Text("DegreeText"));
            Assert.Equal(directionText, Text("DirectionText"));
        }

        [Fact]
        public void CrossingTheSeamTurnsTheShortWay()
        {
            control.ApplyTemplate();
            control.HeadingAngle = 260;
            control.HeadingAngle = -80;

            // -80 is the same bearing as 280, so from 260 the needle moves 20° forward to 280
            // rather than 340° back to -80.
            Assert.Equal(280, Rotation("PinCompositeTransform"));
        }

        [Fact]
        public void ThemeRenderModeShowsAFixedDialWithoutDegreeText()
        {
            // ThemeRenderMode is set before the template is applied and no HeadingAngle is set, so
            // the asserted dial comes from template application alone.
            control.ThemeRenderMode = true;
            control.ApplyTemplate();

            Assert.Equal(45, Rotation("PinCompositeTransform"));
            Assert.Equal(Visibility.Collapsed, Part<TextBlock>("DegreeTextBlock").Visibility);
        }
    }
}
