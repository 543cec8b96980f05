/*
 * Plays one press hit from a per-instance copy of a XAML storyboard, and returns the ram, bed and
 * glow to rest before each hit and when the control unloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ForceView.Demo
{
    public partial class StampingPressAnimation : UserControl
    {
        private readonly Storyboard _hitStoryboard;
        private bool _storyboardHasStarted;

        public StampingPressAnimation()
        {
            InitializeComponent();

            // Use a cloned storyboard so this animation can safely appear on
            // more than one form at the same time.
            _hitStoryboard = ((Storyboard)Resources["HitStoryboard"]).Clone();

            Unloaded += StampingPressAnimation_Unloaded;
        }

        public void AnimateHit()
        {
            ResetPress();
            // Passing true makes the storyboard controllable, which Remove(this) in ResetPress
            // needs in order to stop it.
            _hitStoryboard.Begin(this, true);
            _storyboardHasStarted = true;
        }

        public void ResetPress()
        {
            if (_storyboardHasStarted)
            {
                _hitStoryboard.Remove(this);
                _storyboardHasStarted = false;
            }

            // Rest values are set explicitly after removal, so each hit starts from the same pose.
            RamTranslate.Y = 0.0;

            BedTranslate.X = 0.0;

            ImpactGlow.Opacity = 0.0;
        }

        private void StampingPressAnimation_Unloaded(object sender, RoutedEventArgs e)
        {
            ResetPress();
        }
    }
}
