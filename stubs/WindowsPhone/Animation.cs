// Stand-in for Silverlight's storyboards (System.Windows.Media.Animation). Nothing is animated over
// time: Begin and SkipToFill set each child animation's target property to its To value at once.
using System;
using System.Collections.Generic;

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// The path is read as the name of one CLR property of the target, found by reflection;
    /// Silverlight's PropertyPath also accepts forms such as (UIElement.Opacity), which this lookup
    /// does not resolve.
    /// </summary>
    public enum EasingMode
    {
        EaseOut,
        EaseIn,
        EaseInOut,
    }

    public class ExponentialEase
    {
        public double Exponent { get; set; }
        public EasingMode EasingMode { get; set; }
    }

    public class Timeline : DependencyObject
    {
        public TimeSpan Duration { get; set; }
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public ExponentialEase EasingFunction { get; set; }
    }

    public class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetProperty(Timeline timeline, PropertyPath path)
        {
            timeline.TargetProperty = path;
        }

        public void Begin()
        {
            SkipToFill();
        }

        public void SkipToFill()
        {
            foreach (var child in Children)
            {
                var animation = child as DoubleAnimation;
                if (animation != null && animation.To != null)
                    animation.Target.GetType().GetProperty(animation.TargetProperty.Path).SetValue(animation.Target, animation.To.Value);
            }
        }
    }
}
