using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DORMELIO.CustomControl
{
    /// <summary>
    /// Base of the loading rings: hosts the canvas that a ring draws on, rebuilds it when the
    /// control is resized, and starts or stops the ring's storyboard with IsLoading.
    /// </summary>
    public abstract class LoadingRingBase : UserControl
    {
        private static readonly DependencyProperty _isLoadingProperty = DependencyProperty.Register(
            "IsLoading",
            typeof(bool),
            typeof(LoadingRingBase),
            new UIPropertyMetadata(
                false,
                (o, e) =>
                {
                    var obj = o as LoadingRingBase;
                    if (obj != null)
                    {
                        obj.OnLoadingChanged((bool)e.NewValue);
                    }
                }));

        protected Canvas _canvas = new Canvas();
        protected Brush _ringFill = Brushes.SteelBlue;
        protected Brush _ringStroke = null;
        protected bool _loading = false;
        /// <summary>
        /// Seconds for one turn of the ring.
        /// </summary>
        protected double _duration = 1.0;
        protected Storyboard _animStoryboard = null;

        protected LoadingRingBase()
        {
            this.Content = _canvas;
            this.SizeChanged += (s, e) => Init(e.NewSize.Width, e.NewSize.Height);
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(_isLoadingProperty); }
            set { SetValue(_isLoadingProperty, value); }
        }

        /// <summary>
        /// Sizes the canvas and rebuilds the ring on it.
        /// </summary>
        protected void Init(double width, double height)
        {
            _canvas.Width = width;
            _canvas.Height = height;
            AddChildren(width, height);
        }

        private void OnLoadingChanged(bool loading)
        {
            _loading = loading;
            if (_animStoryboard == null)
            {
                return;
            }

            if (loading)
            {
                _animStoryboard.Begin();
            }
            else
            {
                _animStoryboard.Stop();
            }
        }

        protected abstract void AddChildren(double width, double height);

        protected abstract void UpdateAnimation();
    }
}
