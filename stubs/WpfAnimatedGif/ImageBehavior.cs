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
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, OnAnimatedSourceChanged));

        public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached(
            "RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(new RepeatBehavior(1), (d, e) => Play((Image)d)));

        /// <summary>
        /// The decoded frames of the current source, kept so a new repeat behaviour replays them
        /// without decoding the GIF again.
        /// </summary>
        private static readonly DependencyProperty FramesProperty = DependencyProperty.RegisterAttached(
            "Frames", typeof(ObjectAnimationUsingKeyFrames), typeof(ImageBehavior), new PropertyMetadata(null));

        public static void SetAnimatedSource(Image image, ImageSource value) => image.SetValue(AnimatedSourceProperty, value);

        public static ImageSource GetAnimatedSource(Image image) => (ImageSource)image.GetValue(AnimatedSourceProperty);

        public static void SetRepeatBehavior(Image image, RepeatBehavior value) => image.SetValue(RepeatBehaviorProperty, value);

        public static RepeatBehavior GetRepeatBehavior(Image image) => (RepeatBehavior)image.GetValue(RepeatBehaviorProperty);

        private static void OnAnimatedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Image image = (Image)d;

            // Stops whatever played before; a null source leaves the Image empty.
            image.BeginAnimation(Image.SourceProperty, null);
            image.SetValue(FramesProperty, null);
            ImageSource source = GetAnimatedSource(image);
            image.Source = source;
            if (source is not BitmapImage bitmap || bitmap.UriSource == null)
                return;

            GifBitmapDecoder decoder = new GifBitmapDecoder(bitmap.UriSource, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count < 2)
                return;

            ObjectAnimationUsingKeyFrames frames = new ObjectAnimationUsingKeyFrames();
            TimeSpan time = TimeSpan.Zero;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                frames.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += GetDelay(frame);
            }
            frames.Duration = time;
            image.SetValue(FramesProperty, frames);
            Play(image);
        }

        private static void Play(Image image)
        {
            if (image.GetValue(FramesProperty) is not ObjectAnimationUsingKeyFrames frames)
                return;

            ObjectAnimationUsingKeyFrames animation = frames.Clone();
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
