/*
 * Places Count dots evenly around a circle on the canvas, then rebuilds the opacity animation so
 * the bright spot travels in the order the dots were added.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DORMELIO.CustomControl
{
    public class LoadingDottedRing : LoadingSegments
    {
        protected override void AddChildren(double width, double height)
        {
            _canvas.Children.Clear();

            double angle = 0;
            double angleInterval = Math.PI * 2 / _count;
            // Dot radius is the shorter side divided by Count + 2, and the ring shrinks by one dot
            // radius to keep the dots inside. For example, 180×180 with 16 dots gives a dot radius
            // of 10 and a ring radius of 80.
            double ringSize = Math.Min(width, height) / (_count + 2);
            double ringRadius = Math.Min(width, height) / 2 - ringSize;

            double cx = width / 2;
            double cy = height / 2;
            for (int i = 0; i < _count; i++)
            {
                double x = cx + ringRadius * Math.Cos(angle);
                double y = cy + ringRadius * Math.Sin(angle);

                Ellipse item = new Ellipse();
                item.Width = ringSize * 2;
                item.Height = ringSize * 2;
                item.Fill = _ringFill;
                item.Stroke = _ringStroke;
                Canvas.SetLeft(item, x - ringSize);
                Canvas.SetTop(item, y - ringSize);
                _canvas.Children.Add(item);

                // The angle starts at the right and grows, and because y points down the dots run
                // clockwise.
                angle += angleInterval;
            }

            UpdateAnimation();
        }
    }
}
