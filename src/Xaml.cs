using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex
{
    internal static class Xaml
    {
        /// <summary>
        /// A manifest name is the prefix plus the file name, so "AllSettings.xaml" is read as
        /// "JalsaNex.ui.AllSettings.xaml".
        /// </summary>
        private const string Layout = "JalsaNex.ui.";
        private const string Assets = "JalsaNex.assets.";

        public static T Load<T>(string name) where T : class
        {
            using (var stream = typeof(Xaml).Assembly.GetManifestResourceStream(Layout + name))
            {
                if (stream == null) throw new InvalidOperationException(name + " is not built into the launcher");
                // A root of another type throws InvalidCastException here.
                return (T)XamlReader.Load(stream);
            }
        }

        public static T Find<T>(FrameworkElement root, string name) where T : class
        {
            // An element of the wrong type is reported the same as a missing one.
            var element = root.FindName(name) as T;
            if (element == null) throw new InvalidOperationException(name + " is missing in the layout");
            return element;
        }

        public static BitmapFrame Picture(string name)
        {
            using (var stream = typeof(Xaml).Assembly.GetManifestResourceStream(Assets + name))
            {
                if (stream == null) throw new InvalidOperationException(name + " is not built into the launcher");
                // OnLoad decodes the whole picture now. The stream is disposed when this returns,
                // and a lazy frame would read from it later.
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        /// <summary>
        /// A missing key gives null. A resource of another type throws.
        /// </summary>
        public static Brush Brush(string key) { return (Brush)Application.Current.Resources[key]; }
        public static Style Style(string key) { return (Style)Application.Current.Resources[key]; }

        // Removes every brush of a group except the one to keep.
        // Removing a key while walking the keys would throw, so the walk is done over a copy.
        public static void KeepOnly(Dictionary<string, Brush> brushes, Predicate<string> group, string keep)
        {
            var keys = new string[brushes.Count];
            brushes.Keys.CopyTo(keys, 0);
            foreach (var key in keys)
            {
                if (key != keep && group(key)) brushes.Remove(key);
            }
        }
    }
}
