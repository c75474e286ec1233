/*
 * A ChildWindow dialog that gathers save options into public fields: JPEG quality from a slider,
 * an upload flag, and an optional custom output size. When checkBox3 is checked, the width and
 * height boxes update each other through the aspect ratio passed to the constructor. The focus
 * handlers set two flags so that only the box being typed in drives the other. Without them, each
 * TextChanged handler would write back into the box that raised it. The OK button caps the size
 * before closing with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PhotoEffect
{
    public partial class FunctionSetWindow : ChildWindow
    {
        public int _iJPEGQuality = 100;
        public int iWidth = 640;
        public int iHeight = 357;

        public bool _bIsUpload = true;
        public bool _bIsCustomSize = false;
        public string _strNameSuffix = "";

        private bool _bIsChangedWidthValue = false;
        private bool _bIsChangedHeightValue = false;

        /// <summary>
        /// Replaced in the constructor. Width is height times ratio, so height 400 at 1.618 gives
        /// width 647 after truncation.
        /// </summary>
        private double _dAspectRatio = 1.618;

        public FunctionSetWindow(double AspectRatio)
        {
            InitializeComponent();

            this.slider1.Value = 100;
            // Any text handler that runs before this line uses the default 1.618.
            _dAspectRatio = AspectRatio;

            this.Title = (System.Windows.Application.Current as App)._ResourcesStrins.strSaveTitle;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Each side is capped; with the ratio kept, the other side follows. For example,
            // 3000x1854 at 1.618 becomes 2592x1601.
            if (iWidth > 2592)
            {
                iWidth = 2592;
                if (this.checkBox3.IsChecked == true)
                {
                    iHeight = (int)(iWidth / _dAspectRatio);
                }
            }

            // Checked after the width cap, so a height derived there is capped as well. At ratio
            // 1.0, 3000x3000 becomes 2592x2592 and then 1944x1944.
            if (iHeight > 1944)
            {
                iHeight = 1944;
                if (this.checkBox3.IsChecked == true)
                {
                    iWidth = (int)(iHeight * _dAspectRatio);
                }
            }

            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The box shows the slider value with its fraction truncated.
            this.textBox1.Text = ((int)e.NewValue).ToString();
            _iJPEGQuality = (int)e.NewValue;
        }

        private void checkBox1_Click(object sender, RoutedEventArgs e)
        {
            if (this.checkBox1.IsChecked == true)
            {
                textBox2.IsEnabled = true;
                textBox3.IsEnabled = true;
                // This flag only mirrors the checkbox. The box handlers change iWidth and iHeight
                // whether or not it is set.
                _bIsCustomSize = true;
            }
            else
            {
                textBox2.IsEnabled = false;
                textBox3.IsEnabled = false;
                _bIsCustomSize = false;
            }
        }

        private void checkBox2_Click(object sender, RoutedEventArgs e)
        {
            if (this.checkBox2.IsChecked == true)
            {
                _bIsUpload = true;
            }
            else
            {
                _bIsUpload = false;
            }
        }

        private void textBox2_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While the height box has focus, its handler writes this box. Typing 400 there sets
            // width to 647. Without this return, height would be recomputed as 647 / 1.618 = 399.
            if (_bIsChangedHeightValue)
            {
                return;
            }

            try
            {
                iWidth = Convert.ToInt32(textBox2.Text);

                if (this.checkBox3.IsChecked == true)
                {
                    iHeight = (int)(iWidth / _dAspectRatio);
                    textBox3.Text = iHeight.ToString();
                }
            }
            catch
            {
                // Empty or non-numeric text falls back to a width of 640, and the box keeps the
                // typed text.
                iWidth = 640;
                if (this.checkBox3.IsChecked == true)
                {
                    iHeight = (int)(640d / _dAspectRatio);
                    textBox3.Text = iHeight.ToString();
                }
            }
        }

        private void textBox3_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_bIsChangedWidthValue)
            {
                return;
            }

            try
            {
                iHeight = Convert.ToInt32(textBox3.Text);

                if (this.checkBox3.IsChecked == true)
                {
                    iWidth = (int)(iHeight * _dAspectRatio);
                    textBox2.Text = iWidth.ToString();
                }
            }
            catch
            {
                // Falls back to a height of 480, giving a width of 776 at 1.618.
                iHeight = 480;
                if (this.checkBox3.IsChecked == true)
                {
                    iWidth = (int)(480d * _dAspectRatio);
                    textBox2.Text = iWidth.ToString();
                }
            }
        }

        private void checkBox3_Click(object sender, RoutedEventArgs e)
        {
            if (this.checkBox3.IsChecked == true)
            {
                try
                {
                    // Both flags stay set until a focus handler clears them. Because of that, the
                    // writes below make both TextChanged handlers return at once instead of
                    // recomputing each other.
                    _bIsChangedWidthValue = true;
                    _bIsChangedHeightValue = true;

                    iWidth = Convert.ToInt32(textBox2.Text);
                    iHeight = (int)(iWidth / _dAspectRatio);
                    textBox3.Text = iHeight.ToString();
                }
                catch
                {
                    iWidth = 640;
                    iHeight = (int)(640d / _dAspectRatio);
                    textBox3.Text = iHeight.ToString();
                    textBox2.Text = iWidth.ToString();
                }
            }
        }

        private void textBox2_GotFocus(object sender, RoutedEventArgs e)
        {
            // Marks the width box as the source, so textBox3_TextChanged ignores the text it
            // receives from here.
            _bIsChangedWidthValue = true;
            _bIsChangedHeightValue = false;
        }

        private void textBox2_LostFocus(object sender, RoutedEventArgs e)
        {
            _bIsChangedWidthValue = false;
        }

        private void textBox3_GotFocus(object sender, RoutedEventArgs e)
        {
            _bIsChangedHeightValue = true;
            _bIsChangedWidthValue = false;
        }

        private void textBox3_LostFocus(object sender, RoutedEventArgs e)
        {
            _bIsChangedHeightValue = false;
        }
    }
}
