// Stand-in for the WpfAnimatedGif package (not served by the package registry here): only the two
// attached properties the launcher calls, ImageBehavior.SetAnimatedSource and
// ImageBehavior.SetRepeatBehavior. The GIF's frames are played as decoded, each for its own delay.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, OnAnimationChanged));

        public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached(
            "RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(new RepeatBehavior(1), OnAnimationChanged));

        public static void SetAnimatedSource(Image image, ImageSource value) => image.SetValue(AnimatedSourceProperty, value);

        public static ImageSource GetAnimatedSource(Image image) => (ImageSource)image.GetValue(AnimatedSourceProperty);

        public static void SetRepeatBehavior(Image image, RepeatBehavior value) => image.SetValue(RepeatBehaviorProperty, value);

        public static RepeatBehavior GetRepeatBehavior(Image image) => (RepeatBehavior)image.GetValue(RepeatBehaviorProperty);

        private static void OnAnimationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image image)
                return;

            // Stops whatever played before; a null source leaves the Image empty.
            image.BeginAnimation(Image.SourceProperty, null);
            ImageSource source = GetAnimatedSource(image);
            image.Source = source;
            if (source is not BitmapImage bitmap || bitmap.UriSource == null)
                return;

            GifBitmapDecoder decoder = new GifBitmapDecoder(bitmap.UriSource, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count < 2)
                return;

            ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
            TimeSpan time = TimeSpan.Zero;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += GetDelay(frame);
            }
            animation.Duration = time;
            animation.RepeatBehavior = GetRepeatBehavior(image);
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// The frame delay of the GIF's graphic control extension, in hundredths of a second; a
        /// missing or zero delay plays as 100 ms, as browsers do.
        /// </summary>
        private static TimeSpan GetDelay(BitmapFrame frame)
        {
            ushort delay = 0;
            try
            {
                if (frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/grctlext/Delay") is ushort value)
                    delay = value;
            }
            catch (NotSupportedException)
            {
            }
            return TimeSpan.FromMilliseconds(delay > 0 ? delay * 10 : 100);
        }
    }
}
