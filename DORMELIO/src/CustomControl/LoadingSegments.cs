/*
 * Base class for loading indicators whose canvas holds a ring of shapes. Subclasses build the
 * shapes, and UpdateAnimation gives each one a looping, stepped opacity animation offset by its
 * index, so a bright spot seems to travel around the ring. Changing Count stores the new value in
 * _count and re-runs Init with the canvas size.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DORMELIO.CustomControl
{
    public abstract class LoadingSegments : LoadingRingBase
    {
        private static readonly DependencyProperty _countProperty = DependencyProperty.Register(
            "Count",
            typeof(int),
            typeof(LoadingSegments),
            new UIPropertyMetadata(
                16,
                (o, e) =>
                {
                    var obj = o as LoadingSegments;
                    if (obj != null)
                    {
                        obj.OnCountChanged((int)e.OldValue, (int)e.NewValue);
                    }
                }));
        /// <summary>
        /// Starts at the property's default of 16, so _count matches Count before any change
        /// callback has run.
        /// </summary>
        protected int _count = (int)_countProperty.DefaultMetadata.DefaultValue;

        protected void OnCountChanged(int oldValue, int newValue)
        {
            if (oldValue == newValue)
            {
                return;
            }

            _count = newValue;
            Init(_canvas.Width, _canvas.Height);
        }

        public int Count
        {
            get { return (int)GetValue(_countProperty); }
            set { SetValue(_countProperty, value); }
        }

        protected override void UpdateAnimation()
        {
            if (_loading && _animStoryboard != null)
            {
                _animStoryboard.Stop();
            }

            double[] alpha = new double[_count];
            // Opacities fall linearly from 1 without reaching 0. With 16 segments the step is
            // 1/15.5, so the last one is about 0.03.
            double interval = 1.0 / (alpha.Length - 0.5);
            for (int i = 0; i < alpha.Length; i++)
            {
                alpha[i] = 1 - Math.Pow(interval * i, 1);
            }

            int ai = 0;
            _animStoryboard = new Storyboard();
            foreach (object o in _canvas.Children)
            {
                if (o is Shape)
                {
                    Shape s = (Shape)o;
                    s.Opacity = alpha[ai % alpha.Length];

                    DoubleAnimationUsingKeyFrames kf = new DoubleAnimationUsingKeyFrames();
                    kf.Duration = new Duration(TimeSpan.FromSeconds(_duration));
                    for (int i = 0; i < alpha.Length; i++)
                    {
                        // Frame i gives shape ai the value alpha[(i + Count - ai) % Count]. Full
                        // opacity therefore sits on shape i at frame i, and the spot moves one
                        // shape every Duration/Count seconds, in child order.
                        kf.KeyFrames.Add(
                            new DiscreteDoubleKeyFrame(
                                alpha[(i + (_count - ai)) % alpha.Length],
                                KeyTime.FromPercent((double)i / alpha.Length)));
                    }

                    Storyboard.SetTarget(kf, s);
                    Storyboard.SetTargetProperty(kf, new PropertyPath("Opacity"));
                    _animStoryboard.Children.Add(kf);

                    ai++;
                }
            }
            _animStoryboard.AutoReverse = false;
            _animStoryboard.RepeatBehavior = RepeatBehavior.Forever;

            // The storyboard is always rebuilt but only started while loading, so changing Count
            // while idle leaves it stopped.
            if (_loading)
            {
                _animStoryboard.Begin();
            }
        }
    }
}
