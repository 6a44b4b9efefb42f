/*
 * Draws a compass whose heading comes from the HeadingAngle property, either by turning a needle
 * or by turning the face, and writes the heading as degrees and as a direction name. Changes to
 * the three dependency properties pass through static callbacks to virtual instance handlers,
 * which call UpdateRotateType and UpdateHeading. Both of these act only on template parts found in
 * OnApplyTemplate, so changes made before the template is applied show nothing until
 * OnApplyTemplate replays them. Each rotation runs through one storyboard per transform, and
 * SetRotation keeps an offset of whole turns so that a heading jumping between above 180 and below
 * 0 animates the short way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;

namespace CompassLibrary
{
    /// <summary>
    /// Chooses which part of the compass turns. UpdateRotateType resets the other part to zero and
    /// shows the needle only for RotateNeedle.
    /// </summary>
    public enum CompassRotateType
    {
        RotateFace,
        RotateNeedle,
    }

    /// <summary>
    /// Template parts are looked up by name in OnApplyTemplate. A missing transform leaves its
    /// storyboard null, and the rotation code then skips it.
    /// </summary>
    [TemplatePart(Name = PinCompositeTransformName, Type = typeof(CompositeTransform))]
    [TemplatePart(Name = DegreeTextRunName, Type = typeof(Run))]
    [TemplatePart(Name = NeedleElementName, Type = typeof(UIElement))]
    [TemplatePart(Name = DirectionTextRunName, Type = typeof(Run))]
    [TemplatePart(Name = FaceCompositeTransformName, Type = typeof(CompositeTransform))]
    public class CompassControl : Control
    {
        /// <summary>
        /// Milliseconds, because both GetNewRotateAnimation and OnAnimationDurationPropertyChanged
        /// pass AnimationDuration to TimeSpan.FromMilliseconds.
        /// </summary>
        private const double AnimationDurationDefaultValue = 99;
        private const string PinCompositeTransformName = "PinCompositeTransform";
        private const string FaceCompositeTransformName = "FaceCompositeTransform";
        private const string DegreeTextBlockName = "DegreeTextBlock";
        private const string DegreeTextRunName = "DegreeText";
        private const string DirectionTextRunName = "DirectionText";
        private const string NeedleElementName = "NeedleElement";
        private CompositeTransform pinCompositeTransform;
        private CompositeTransform faceCompositeTransform;
        private TextBlock degreeTextBlock;
        private Run degreeTextRun;
        private Run directionTextRun;
        private UIElement needleElement;
        private Storyboard pinStoryboard;
        private Storyboard faceStoryboard;
        /// <summary>
        /// Whole turns, in degrees, added to headings before they become animation targets.
        /// SetRotation moves it by 360 when the heading crosses between above 180 and below 0, and
        /// OnApplyTemplate clears it together with the new storyboards.
        /// </summary>
        private double storyboardAdjustRotation;

        /// <summary>
        /// Degrees. The animation receives the value as given, while the text uses a 0 to 360 form
        /// of it.
        /// </summary>
        public static readonly DependencyProperty HeadingAngleProperty =
            DependencyProperty.Register("HeadingAngle", typeof(double), typeof(CompassControl),
            new PropertyMetadata(0.0, OnHeadingAnglePropertyChanged));
        public static readonly DependencyProperty RotateTypeProperty =
            DependencyProperty.Register("RotateType", typeof(CompassRotateType), typeof(CompassControl),
            new PropertyMetadata(CompassRotateType.RotateNeedle, OnRotateTypePropertyChanged));
        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.Register("AnimationDuration", typeof(double), typeof(CompassControl),
            new PropertyMetadata(AnimationDurationDefaultValue, OnAnimationDurationPropertyChanged));

        /// <summary>
        /// The static callbacks only cast the sender and forward the new value to the protected
        /// virtual handlers. A subclass that overrides a handler without calling base therefore
        /// stops that update.
        /// </summary>
        private static void OnHeadingAnglePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (d as CompassControl);
            if (sender != null)
                sender.OnHeadingAnglePropertyChanged((double)e.NewValue);
        }
        private static void OnRotateTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (d as CompassControl);
            if (sender != null)
                sender.OnRotateTypePropertyChanged((CompassRotateType)e.NewValue);
        }
        private static void OnAnimationDurationPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (d as CompassControl);
            if (sender != null)
                sender.OnAnimationDurationPropertyChanged((double)e.NewValue);
        }

        public double HeadingAngle
        {
            get { return (double)this.GetValue(HeadingAngleProperty); }
            set { this.SetValue(HeadingAngleProperty, value); }
        }
        public CompassRotateType RotateType
        {
            get { return (CompassRotateType)this.GetValue(RotateTypeProperty); }
            set { this.SetValue(RotateTypeProperty, value); }
        }
        public double AnimationDuration
        {
            get { return (double)this.GetValue(AnimationDurationProperty); }
            set { this.SetValue(AnimationDurationProperty, value); }
        }

        private bool themeRenderMode;
        /// <summary>
        /// Setting this to true also sets HeadingAngle to 45, and setting it back to false leaves
        /// the angle as it is. OnApplyTemplate reads it to collapse the degree text block, so it
        /// has that effect only if set before the template is applied.
        /// </summary>
        public bool ThemeRenderMode
        {
            get { return this.themeRenderMode; }
            set
            {
                themeRenderMode = value;
                if(themeRenderMode)
                {
                    this.HeadingAngle = 45;
                }
            }
        }

        public CompassControl()
        {
            DefaultStyleKey = typeof(CompassControl);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each part is cast with as, so a part of the wrong type is treated like a missing one
            // and stays null.
            pinCompositeTransform = GetTemplateChild(PinCompositeTransformName) as CompositeTransform;
            faceCompositeTransform = GetTemplateChild(FaceCompositeTransformName) as CompositeTransform;
            needleElement = GetTemplateChild(NeedleElementName) as UIElement;
            degreeTextBlock = GetTemplateChild(DegreeTextBlockName) as TextBlock;
            degreeTextRun = GetTemplateChild(DegreeTextRunName) as Run;
            directionTextRun = GetTemplateChild(DirectionTextRunName) as Run;
            // The storyboards take AnimationDuration here; OnAnimationDurationPropertyChanged passes
            // on later changes.
            pinStoryboard = GetNewStoryboard(pinCompositeTransform);
            faceStoryboard = GetNewStoryboard(faceCompositeTransform);
            // The new storyboards have no From or To yet, so the offset built up for the old ones
            // no longer applies.
            storyboardAdjustRotation = 0;

            if (ThemeRenderMode)
            {
                degreeTextBlock.Visibility = Visibility.Collapsed;
            }
            // UpdateRotateType runs first so the unused part is returned to zero before the
            // heading is animated on the used one. OnRotateTypePropertyChanged keeps the same
            // order.
            UpdateRotateType();
            UpdateHeading();
        }


        /// <summary>
        /// Returns null for a missing transform. GetStoryboard callers, SetRotation and
        /// OnAnimationDurationPropertyChanged all allow for that.
        /// </summary>
        private Storyboard GetNewStoryboard(CompositeTransform compositeTransform)
        {
            if (compositeTransform == null)
                return null;

            var storyboard = new Storyboard();
            var rotateAnimation = GetNewRotateAnimation(compositeTransform);
            storyboard.Children.Add(rotateAnimation);
            return storyboard;
        }

        private DoubleAnimation GetNewRotateAnimation(CompositeTransform compositeTransform)
        {
            // The animation starts with no From or To. The null To makes the first SetRotation
            // call always begin the storyboard, and the null From lets it run from the transform's
            // current rotation.
            var anim = new DoubleAnimation()
            {
                Duration = TimeSpan.FromMilliseconds(AnimationDuration),
                EasingFunction = new ExponentialEase()
                {
                    Exponent = 1,
                    EasingMode = EasingMode.EaseOut
                }
            };
            Storyboard.SetTarget(anim, compositeTransform);
            Storyboard.SetTargetProperty(anim, new PropertyPath("Rotation"));
            return anim;
        }

        /// <summary>
        /// Retargets the storyboard to value unless every animation already has that To. A running
        /// animation is first jumped to its end with SkipToFill, and the old target becomes the new
        /// From, so each move starts where the last one was meant to finish.
        /// </summary>
        private void SetRotation(Storyboard storyboard, double value)
        {
            if (storyboard == null)
                return;

            var requiredToStart = false;
            foreach (var anim in storyboard.Children.OfType<DoubleAnimation>())
            {
                if(!requiredToStart)
                {
                    if(anim.To != value || anim.To == null)
                    {
                        storyboard.SkipToFill();
                        requiredToStart = true;
                    }
                }
                anim.From = anim.To;
            }
            if(!requiredToStart)
            {
                return;
            }

            // start minus the offset is the previous heading as given. Example with offset 0:
            // previous 260 and new -80 gives adjust 260, so the offset becomes 360 and the target
            // 280, a 20-degree turn instead of 340 degrees back. Previous -80 and new 260 instead
            // subtracts 360 and targets -100.
            var start = ((DoubleAnimation)storyboard.Children[0]).From;
            if (start != null)
            {
                var adjust = start.Value - storyboardAdjustRotation;
                if (adjust > 180 && adjust <= 270 && value < 0)
                    storyboardAdjustRotation += 360;
                else if (adjust < 0 && value > 180 && value <= 270)
                    storyboardAdjustRotation -= 360;
            }
            value += storyboardAdjustRotation;

            foreach (var anim in storyboard.Children.OfType<DoubleAnimation>())
            {
                anim.To = value;
            }

            storyboard.Begin();
        }

        /// <summary>
        /// Returns the face storyboard only for RotateFace when that storyboard exists. Otherwise
        /// it returns the pin storyboard, including when the face transform is missing, and the
        /// result may still be null.
        /// </summary>
        private Storyboard GetStoryboard(CompassRotateType rotateType)
        {
            var board = this.pinStoryboard;
            if (rotateType == CompassRotateType.RotateFace && this.faceStoryboard != null)
                board = this.faceStoryboard;
            return board;
        }

        protected virtual void OnHeadingAnglePropertyChanged(double newValue)
        {
            UpdateHeading();
        }

        protected virtual void OnRotateTypePropertyChanged(CompassRotateType newValue)
        {
            UpdateRotateType();
            UpdateHeading();
        }

        /// <summary>
        /// Updates the Duration of existing animations in place. Before OnApplyTemplate both
        /// storyboards are null and nothing happens; storyboards created later read
        /// AnimationDuration themselves.
        /// </summary>
        protected virtual void OnAnimationDurationPropertyChanged(double newValue)
        {
            var boards = new[] { pinStoryboard, faceStoryboard }.Where(board => board != null);
            foreach (var anim in boards.SelectMany(board => board.Children.OfType<DoubleAnimation>()))
            {
                anim.Duration = TimeSpan.FromMilliseconds(newValue);
            }
        }

        private void UpdateHeading()
        {
            var board = GetStoryboard(RotateType);
            if (board != null)
                SetRotation(board, HeadingAngle);

            double heading = HeadingAngle;
            // For example, -80 becomes 280 for the text and direction, while the animation above
            // still received -80.
            if (heading < 0)
                heading += 360;

            if (RotateType == CompassRotateType.RotateFace)
            {
                // In face mode the number shown is 360 minus the heading, so 280 reads as 80 and 0
                // reads as 360.
                heading = 360 - heading;
            }

            if (degreeTextRun != null)
                degreeTextRun.Text = heading.ToString("0", CultureInfo.CurrentUICulture);
            if (directionTextRun != null)
            {
                if (RotateType == CompassRotateType.RotateNeedle)
                {
                    // In needle mode the direction text is always N.
                    directionTextRun.Text = "N";
                }
                else
                {
                    var words = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
                    // Eight 45° sectors, offset so that each name covers the angles around its
                    // point. For example, 100 gives index 2 (E), and 340 wraps to 2.5 and gives
                    // index 0 (N).
                    var index = ((int)((heading + 22.5) % 360) / 45);
                    directionTextRun.Text = words[index];
                }
            }
        }

        /// <summary>
        /// Picks the storyboard of the mode not in use and turns it back to 0, then shows the
        /// needle only in needle mode.
        /// </summary>
        private void UpdateRotateType()
        {
            var type = CompassRotateType.RotateNeedle;
            if (this.RotateType == CompassRotateType.RotateNeedle)
                type = CompassRotateType.RotateFace;
            var board = GetStoryboard(type);
            if (board != null)
                SetRotation(board, 0);

            if (needleElement != null)
                needleElement.Visibility = (this.RotateType == CompassRotateType.RotateNeedle) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
