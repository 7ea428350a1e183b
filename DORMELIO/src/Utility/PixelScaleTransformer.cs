/*
 * Converts points between device pixels and WPF's device-independent units, using the transforms
 * of the composition target that hosts the root visual. The target is looked up on every call, so
 * conversions throw an exception until the visual is shown in a presentation source.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DORMELIO.Utility
{
    class PixelScaleTransformer
    {
        private Visual _root = null;

        public PixelScaleTransformer(Visual root)
        {
            _root = root;
        }

        /// <summary>
        ///  デバイス座標→WPF座標へのマッピング
        /// </summary>
        /// <param name="devicePt">デバイス座標系（ピクセル数）</param>
        /// <returns>WPF座標系</returns>
        public Point DeviceToWpf(Point devicePt)
        {
            // At 150% scaling, device point (150, 150) maps to (100, 100), and WpfToDevice does
            // the reverse.
            return GetCompositionTarget().TransformFromDevice.Transform(devicePt);
        }

        /// <summary>
        /// デバイス座標への変換
        /// </summary>
        /// <param name="wpfPt">WPF座標系</param>
        /// <returns>デバイス座標系（ピクセル数）</returns>
        public Point WpfToDevice(Point wpfPt)
        {
            return GetCompositionTarget().TransformToDevice.Transform(wpfPt);
        }

        #region private

        /// <summary>
        /// WPF座標系への変換子取得
        /// </summary>
        /// <returns>取得した変換子</returns>
        private CompositionTarget GetCompositionTarget()
        {
            // This is null when the root is not connected to a window or other presentation
            // source.
            PresentationSource source = System.Windows.PresentationSource.FromVisual(_root);
            if (source == null)
                throw new Exception("PixelScaleTransformer.GetCompositionTarget : PresentationSourceの取得失敗");

            CompositionTarget target = source.CompositionTarget;
            if (target == null)
                throw new Exception("PixelScaleTransformer.GetCompositionTarget : CompositionTargetの取得失敗");

            return target;
        }

        #endregion
    }
}
