/*
 * Drives a photo-effect page in which a list of 25 effect items previews an effect on a
 * display-sized copy of an opened image and, on Apply, repeats it on the full-resolution copy that
 * is later saved. Each item has a hidden panel holding a slider, an Apply button and a Cancel
 * button. Opening a file fills several bitmaps from one decoded image. Display-sized bitmaps feed
 * the preview engine imageEffects, which InitImageEffect rebuilds from _wBitampSource before each
 * preview so previews start from the same base, while full-size bitmaps feed OriginalimageEffects
 * and _wtOriginalTempBitmap. Saving is a chain of asynchronous steps: stored credentials are read,
 * a login request is sent, and only a "success" reply opens the save options window, whose close
 * handler writes a JPEG and may start an upload. Opening and saving both do nothing until the
 * start-up page fetch has found the marker text.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using Viscomsoft.Silverlight.ImageEffect;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO;
using ViscomsoftImageExt.IO.Jpeg;
using ViscomsoftImageExt;
using System.IO.IsolatedStorage;

namespace PhotoEffect
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Width shared by every list item and its inner panels, so the thumbnail row and its
        /// control panel line up.
        /// </summary>
        const int ListBoxWidth = 284;
        /// <summary>
        /// Holds the thumbnail bitmaps in list order; it is filled only in the constructor, one
        /// entry per list item.
        /// </summary>
        List<BitmapImage> ListBitmap = new List<BitmapImage>();
        private BitmapImage bitmapListItem;
        /// <summary>
        /// Edge-sharpen strength used by the extra SharpenEdge button. SharpenEdge_ValueChanged
        /// copies the slider value here, so the button reuses the last slider position, which is
        /// 100 until the slider moves.
        /// </summary>
        private int SharpEdge = 100;
        /// <summary>
        /// Tile count last chosen for the tile effect (4, 8, 12, 16 or 32); Apply on item 22 passes
        /// it to FourBitmap. Selecting item 22 sets it to 4. While it is still -1, FourBitmap's
        /// loop bound -1 / 4 is 0 in C#, so nothing is drawn.
        /// </summary>
        int _numSamesize = -1;
        /// <summary>
        /// Size in pixels of the off-screen page-turn canvas. ChangePageTurnCanvasSize overwrites
        /// both values before each InitCanvas, and InitCanvas splits the width into two half-pages.
        /// </summary>
        private int _pageturnCanvasWidth = 800;
        private int _pageturnCanvasHeight = 600;

        /// <summary>
        /// True until ShowLoginUI first runs with a login needed. Before that, a failed login only
        /// shows a tip message; ShowLoginUI then opens the sign-up link once and clears the flag,
        /// so later failures go straight to the login dialog.
        /// </summary>
        private bool _bIsConnectHttp = true;

        private bool isFirstTimeToSave = true;

        /// <summary>
        /// Credentials sent by Connect. Loading fills them from isolated storage when the stored
        /// text parses; otherwise they keep their previous values, which are empty at start.
        /// </summary>
        private string strUserName = "";
        private string strPassword = "";

        /// <summary>
        /// Set by FindTitle from the start-up page. Each flag records whether one numbered variant
        /// of the marker text appears, and together they choose browser visibility and which
        /// advertisement, if any, is shown.
        /// </summary>
        private bool _isViscom0;
        private bool _isViscom1;
        private bool _isViscom2;
        private bool _isViscom3;

        /// <summary>
        /// Hides the message banner after a delay and then offers the login dialog. showMessageBox
        /// starts it again for each message.
        /// </summary>
        DispatcherTimer _TimerShowMessage = new DispatcherTimer();

        /// <summary>
        /// Builds the effect list. The order of CollectLink fixes each item's SelectedIndex, and
        /// every switch in this class keys its effects on those indices, so inserting or reordering
        /// thumbnails shifts every effect.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
           // The page-turn canvas and its four spread canvases are created once and reused:
           // ClearAllCanvas empties them and InitCanvas refills them.
           _PageTurnCanvas = new Canvas();
            _PageTurnCanvas.Width = _pageturnCanvasWidth;
            _PageTurnCanvas.Height = _pageturnCanvasHeight;
            Spread0a = new Canvas();
            Spread0b = new Canvas();
            Spread1a = new Canvas();
            Spread1b = new Canvas();
            String[] CollectLink = {
                "Images/kaola.jpg",                        
                "Images/kaola_meitu_1.jpg",               
                "Images/kaola_meitu_2.jpg",               
                "Images/kaola_meitu_3.jpg",               
                "Images/kaola_Rotate.jpg",                
                "Images/kaola_meitu_5.jpg",               
                "Images/kaola_meitu_6.jpg",               
                "Images/kaola_meitu_7.jpg",               
                "Images/kaola_meitu_8.jpg",               
                "Images/kaola_mohu.jpg",                
                "Images/kaola_Lightness.jpg",           
                "Images/kaola_meitu_9.jpg",               
                "Images/kola_Diffuse.jpg",              
                "Images/kaola_Mosaic.jpg",              
                "Images/kaola_FocalBW.jpg",             
                "Images/kaola_Noise.jpg",                 
                "Images/kaola_Sharpen.jpg",               
                "Images/kaola_SharpenEdge.jpg",           
                "Images/kaola_Gamma.jpg",               
                "Images/kaola_Contrast.jpg",            
                "Images/kaola_desaturate.jpg",
                "Images/kaola_mirror.jpg",              
                "Images/kaola_four.jpg",               
                "Images/kaola_zise.jpg",                
                "Images/kaola_pageturn.jpg"            
            }; 
            // Each pass builds one list item: a StackPanel holding a rounded 60x60 thumbnail as
            // child 0 and a collapsed control panel as child 1, with the slider, Apply and Cancel
            // at that panel's children 0, 1 and 2. Handlers elsewhere reach these parts by these
            // child indices, so the order of the Add calls matters.
            for (int i = 0; i < CollectLink.Length; i++)
            {
                bitmapListItem = new BitmapImage(new Uri(CollectLink[i],  UriKind.Relative));
                ListBitmap.Add(bitmapListItem);

                ImageBrush ib = new ImageBrush();
                ib.ImageSource = bitmapListItem;

                Rectangle rect = new Rectangle();
                rect.Fill = ib;
                rect.RadiusX = 10;
                rect.RadiusY = 10;
                rect.Width = 60;
                rect.Height = 60;
                rect.Margin = new Thickness(-220, 0, 0, 0);

                // The -50 to 50 range is only a starting default; listBox1_MouseLeftButtonUp sets
                // a range and start value for each effect when its item is clicked.
                Slider sld = new Slider();
                sld.Width = 150;
                sld.Height = 18;
                sld.Maximum = 50;
                sld.Minimum = -50;
                sld.Value = 0;
                sld.Margin = new Thickness(-10, 4, 0, 0);
                sld.ValueChanged += new RoutedPropertyChangedEventHandler<double>(sld_ValueChanged);
                // Marks a slider release so that listBox1_MouseLeftButtonUp returns early instead
                // of re-running the item's default preview and resetting the slider.
                sld.MouseLeftButtonUp += new MouseButtonEventHandler(sld_MouseLeftButtonUp);

                Button btn = new Button();


                btn.Width = 80;
                btn.Height = 30;
                // The caption comes from the application's string resources, reached through the
                // App instance.
                btn.Content = (System.Windows.Application.Current as App)._ResourcesStrins.strApply;
                btn.Margin = new Thickness(-105, 10, 0, 0);
                btn.Click += new RoutedEventHandler(btn_Click);

                Button btnCancle = new Button();
                btnCancle.Width = 80;
                btnCancle.Height = 30;
                btnCancle.Content = (System.Windows.Application.Current as App)._ResourcesStrins.strCancel;
                // The negative top margin pulls Cancel up beside Apply on the same row, since both
                // buttons are 30 high.
                btnCancle.Margin = new Thickness(70, -30, 0, 0);
                btnCancle.Click += new RoutedEventHandler(btnCancle_Click);
                

                StackPanel stack = new StackPanel();
                stack.Width = ListBoxWidth;
                stack.Height = 70;
                stack.Children.Add(sld);
                stack.Children.Add(btn);
                stack.Children.Add(btnCancle);
                stack.Margin = new Thickness(0, 0, 0, 0);
                // The panel starts collapsed. Clicking the item shows it; Cancel, Apply, selecting
                // another item, opening a file and saving collapse it again.
                stack.Visibility = Visibility.Collapsed;
                stack.MouseLeftButtonUp += new MouseButtonEventHandler(stackSun_MouseLeftButtonUp);

                StackPanel mainStack = new StackPanel();
                mainStack.Width = ListBoxWidth;
                mainStack.Children.Add(rect);
                mainStack.Children.Add(stack);

                listBox1.Items.Add(mainStack);
            }

            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
            // The banner stays up for ten seconds unless the user clicks it
            // (Border_MouseLeftButtonUp); both paths then call ShowLoginUI.
            _TimerShowMessage.Interval = new TimeSpan(0, 0, 0, 10);
            _TimerShowMessage.Tick += new EventHandler(_TimerShowMessage_Tick);
        }

        /// <summary>
        /// Stops first so the banner closes once per message; a running DispatcherTimer would
        /// otherwise tick again every ten seconds.
        /// </summary>
        void _TimerShowMessage_Tick(object sender, EventArgs e)
        {
            _TimerShowMessage.Stop();
            StackMessageBox.Visibility = Visibility.Collapsed;
            ShowLoginUI();
        }
        
        /// <summary>
        /// Starts the asynchronous fetch whose text decides, in FindTitle, whether opening and
        /// saving are enabled, and points the two embedded browsers at their pages.
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            WebClient openReadClient = new WebClient();
            openReadClient.OpenReadCompleted += new OpenReadCompletedEventHandler(webClient_OpenReadCompleted);
            openReadClient.OpenReadAsync(new Uri("http://www.photo-gallery.example/myoindex.php", UriKind.Absolute));
            webBrowser1.Navigate(new Uri(
            "http://www.photo-gallery.example/myoindex.php?pcode=photoeffect"));
            webBrowser2.Navigate(new Uri(
            "http://www.photo-gallery.example/myoindex2.php?pcode=photoeffect"));
        }

        /// <summary>
        /// Runs when the fetch finishes. On error nothing is set, so _IsFindTitle stays false and
        /// btnOpenFile_Click and saveJpeg return at once.
        /// </summary>
        private void webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Reads the whole reply as one string; the reader is closed before parsing.
                StreamReader reader = new StreamReader(e.Result);
                string strmsg = reader.ReadToEnd();
                reader.Close();
                FindTitle(strmsg);
            }
        }

        /// <summary>
        /// Enables the editor when the base marker appears anywhere in the text, then acts on each
        /// numbered variant separately. The checks run in order, so if variants 0 and 1 are both
        /// present the browsers end up visible; variants 2 and 3 can each open an advertisement.
        /// Every numbered variant contains the base marker, so any of them also sets _IsFindTitle.
        /// </summary>
        private void FindTitle(string strmsg)
        {            
            // IndexOf returns -1 when the text is absent, so any non-negative index counts as
            // found.
            _IsFindTitle = (strmsg.IndexOf("VISCOM") < 0) ? false : true ;
            _isViscom0 = (strmsg.IndexOf("VISCOM0") < 0) ? false : true;
            _isViscom1 = (strmsg.IndexOf("VISCOM1") < 0) ? false : true;
            _isViscom2 = (strmsg.IndexOf("VISCOM2") < 0) ? false : true;
            _isViscom3 = (strmsg.IndexOf("VISCOM3") < 0) ? false : true;

            if (_isViscom0)            
            {
                webBrowser1.Visibility = Visibility.Collapsed;
                webBrowser2.Visibility = Visibility.Collapsed;
            }
            if (_isViscom1)
            {
                webBrowser1.Visibility = Visibility.Visible;
                webBrowser2.Visibility = Visibility.Visible;
            }
            if (_isViscom2)
            {
                Advertisement advertisement = new Advertisement(false, this);
                advertisement.Show();
            }
             if (_isViscom3)
            {
                Advertisement advertisement = new Advertisement(true, this );
                advertisement.Show();
            }    
        }

        private void stackSun_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
 
        }

        /// <summary>
        /// Set here and cleared by Cancel, Apply and SetListboxLostFocus. While it is true,
        /// listBox1_MouseLeftButtonUp ignores clicks, so the preview and slider are not reset after
        /// a drag.
        /// </summary>
        private void sld_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IsSliderUp = true;
        }

        /// <summary>
        /// 鼠标取消按钮事件
        /// </summary>
        private void btnCancle_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons sit directly in the control panel, so the button's visual parent is
            // that panel.
            Button btn = sender as Button;
            StackPanel Stack = VisualTreeHelper.GetParent(btn) as StackPanel;
            Stack.Visibility = Visibility.Collapsed;
            // Cancel only hides the panel. image1 keeps showing the preview, and nothing is
            // written to the full-size bitmap.
            IsSliderUp = false;
        }

        private void sld_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Rebuilds the full-size effect engine over _wtOriginalTempBitmap, using the same key and
        /// zero choose arguments as every other engine in this class.
        /// </summary>
        private void InitOriginalImageEffect()
        {                
            OriginalimageEffects = new ImageEffects(_wtOriginalTempBitmap);
            OriginalimageEffects.SetKey(7755);
            OriginalimageEffects.SetChoose(_wtOriginalTempBitmap, 0, 0);
        }

        /// <summary>
        /// The opened file stays open so that Apply on item 0 can rewind it and decode it again.
        /// btnOpenFile_Click closes the previous stream before replacing it.
        /// </summary>
        System.IO.Stream _stream;

        /// <summary>
        /// Commits the effect selected in listBox1 to the full-resolution image, using the slider
        /// in the clicked button's panel. It returns at once before any file is opened, because
        /// OriginalimageEffects is still null then.
        /// </summary>
        void btn_Click(object sender, RoutedEventArgs e)
        {
            if (OriginalimageEffects == null)
            {
                return;
            }

            // A snapshot of what image1 shows now becomes the new preview base _wBitampSource, so
            // later previews start from the applied preview.
            System.Windows.Controls.Image imagewm = new System.Windows.Controls.Image();
            imagewm.Source = image1.Source;
            
            // For the mirror item, the stored _wtMirror made by UpdateReflection during the
            // preview is shown instead. The display size is updated to match it, so later
            // page-turn previews use the mirror's narrower width.
            if (listBox1.SelectedIndex == 21)
            {
                _OpenFileThenShowWidth = _wtMirror.PixelWidth;
                _OpenFileThenShowHeight = _wtMirror.PixelHeight;
                imagewm.Source = _wtMirror;
                // The new bitmap has exactly the mirror's pixel size, so rendering copies it one
                // to one.
                _wBitampSource = new WriteableBitmap(_OpenFileThenShowWidth, _OpenFileThenShowHeight);
                _wBitampSource.Render(imagewm, null);
                _wBitampSource.Invalidate();
                image1.Source = _wBitampSource;
            }
            else
            {
                // Other items take the bitmap from the Image control's current source at its
                // natural size.
                _wBitampSource = new WriteableBitmap(imagewm, null);
                _wBitampSource.Invalidate();
            }

            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
       

            
            // The slider is child 0 of the same panel as the clicked Apply button, so its current
            // value is the strength used below.
            Slider sld = (VisualTreeHelper.GetParent(sender as Button) as StackPanel).Children[0] as Slider;
            switch (listBox1.SelectedIndex)
            {


                // Item 0 restores the original. The kept file stream is rewound and decoded again,
                // a fresh full-size engine is built, and the display size returns to the size
                // computed at open time. isMirror is cleared so page turn uses the full width
                // again.
                case 0:
                    BitmapImage firstPage = new BitmapImage();
                    _stream.Position = 0;
                    firstPage.SetSource(_stream);
                    WriteableBitmap wbitmap = new WriteableBitmap(firstPage);
                    wbitmap.Invalidate();
                    // A fresh engine over the re-decoded file replaces the one that earlier Apply
                    // calls worked on.
                    OriginalimageEffects = new ImageEffects(wbitmap);
                    OriginalimageEffects.SetKey(7755); 
                    // Both choose arguments evaluate to 0: 0 & 0xFF is 0, and (0 >> 8) & 0xFF is
                    // 0.
                    OriginalimageEffects.SetChoose(wbitmap, ((0) & 0xFF), (((0) >> 8) & 0xFF));
                    _OpenFileThenShowWidth = _OldShowWidth;
                    _OpenFileThenShowHeight = _OldShowHeight;
                    isMirror = false;
                    break;
                case 1:
                    // The cases below reuse the slider value that the preview set up, so Apply
                    // repeats the preview on the full-size image. For example, Hue with slider 123
                    // calls Hue(123, 123, 123).
                    OriginalimageEffects.Hue((int)sld.Value, (int)sld.Value, (int)sld.Value);
                    break;
                case 2:
                    OriginalimageEffects.Invert();
                    break;
                case 3:
                    OriginalimageEffects.Brightness(0, 0, (int)sld.Value);
                    break;
                case 4:
                    OriginalimageEffects.Twirl((int)sld.Value);
                    break;
                case 5:
                    OriginalimageEffects.Brightness((int)sld.Value, (int)sld.Value, (int)sld.Value);
                    break;
                case 6:
                    OriginalimageEffects.Brightness((int)sld.Value, 0, 0);
                    break;
                case 7:
                    OriginalimageEffects.Brightness(0, (int)sld.Value, 0);
                    break;
                case 8:
                    // unchecked lets a uint literal above int.MaxValue be reinterpreted as an int
                    // with the same bit pattern; without it the cast does not compile.
                    int monochrome_newcolor = unchecked((int)0xffffffff);
                    int monochrome_replaceblackcolor = unchecked((int)0xff000000);
                    OriginalimageEffects.Monochrome((int)sld.Value, monochrome_newcolor, monochrome_replaceblackcolor);
                    break;
                case 9:
                    OriginalimageEffects.Blur((int)sld.Value);
                    break;
                case 10:
                    OriginalimageEffects.Lightness((int)sld.Value, (int)sld.Value, (int)sld.Value);
                    break;
                case 11:
                    OriginalimageEffects.Emboss((int)sld.Value, 1);
                    break;
                case 12:
                    OriginalimageEffects.Diffuse((int)sld.Value);
                    break;
                case 13:
                    OriginalimageEffects.Mosaic(0, (int)sld.Value);
                    break;
                case 14:
                    OriginalimageEffects.FocalBW();
                    break;
                case 15:
                    OriginalimageEffects.Noise(0, (int)sld.Value);
                    break;
                case 16:
                    OriginalimageEffects.Sharpen();
                    break;
                case 17:
                    OriginalimageEffects.SharpenEdge((int)sld.Value);
                    break;
                case 18:
                    // The gamma slider runs from 1 to 30 and is divided by 10, so the default of 8
                    // gives 0.8, matching the preview.
                    OriginalimageEffects.Gamma(sld.Value / 10);
                    break;
                case 19:
                    OriginalimageEffects.Contrast(sld.Value);
                    break;
                case 20:                   
                    OriginalimageEffects.Desaturate();
                    break;
                case 21:                    
                    // Mirror works on the full-size bitmap. UpdateReflection returns a bitmap 60%
                    // as wide, and the copy below is sized to that width k with the full height.
                    // Example: a 2000x1500 image gives k = 1200.
                    image.Source = UpdateReflection(_wtOriginalTempBitmap);
                    int k = Convert.ToInt32(_wtOriginalTempBitmap.PixelWidth*0.6);
                    _wtOriginalTempBitmap = new WriteableBitmap(k, _wtOriginalTempBitmap.PixelHeight);
                    // isMirror tells ChangePageTurnCanvasSize to use 0.6 of the source width for
                    // later page-turn applies.
                    isMirror = true;
                    _wtOriginalTempBitmap.Render(image, null);
                    _wtOriginalTempBitmap.Invalidate();
                    // The engine is rebuilt over the mirrored bitmap, so later Apply calls start
                    // from it.
                    OriginalimageEffects = new ImageEffects(_wtOriginalTempBitmap);
                    OriginalimageEffects.SetKey(7755);
                    OriginalimageEffects.SetChoose(_wtOriginalTempBitmap, ((0) & 0xFF), (((0) >> 8) & 0xFF));
                    break;
                case 22:
                    // Tiles with the count last chosen in the preview, then rebuilds the full-size
                    // engine over the tiled bitmap so later effects apply to it.
                    image.Source = FourBitmap(_wtOriginalTempBitmap, _numSamesize);
                    _wtOriginalTempBitmap = new WriteableBitmap(image, null);
                    _wtOriginalTempBitmap.Invalidate(); 
                    OriginalimageEffects = new ImageEffects(_wtOriginalTempBitmap);
                    OriginalimageEffects.SetKey(7755);
                    OriginalimageEffects.SetChoose(_wtOriginalTempBitmap, ((0) & 0xFF), (((0) >> 8) & 0xFF));
                    break;
                case 23:
                    OriginalimageEffects.Brightness((int)sld.Value, 75, 187);
                    break;
                case 24:
                    // Page turn on the full-size image: the canvas is sized to the source image
                    // (0.6 of its width after a mirror), refilled with the two halves, and the
                    // slider value is scaled from display pixels to full pixels.
                    ChangePageTurnCanvasSize(true, _wtOriginalTempBitmap.PixelWidth,_wtOriginalTempBitmap.PixelHeight);
                    ClearAllCanvas();
                    InitCanvas(_wtOriginalTempBitmap);
                    // Scale factor from preview pixels to full pixels. A 1600-wide image shown at
                    // 800 gives 2.0, so slider 125 turns the page at 250.
                    double bitRate = (double)wtOriginalSourceBitmap.PixelWidth / _wBitampSource.PixelWidth;
                    image.Source = _ptf.TurnPage(sld.Value * bitRate);
                    _wtOriginalTempBitmap = new WriteableBitmap(image, null);
                    _wtOriginalTempBitmap.Invalidate(); 
                    OriginalimageEffects = new ImageEffects(_wtOriginalTempBitmap);
                    OriginalimageEffects.SetKey(7755);
                    OriginalimageEffects.SetChoose(_wtOriginalTempBitmap, ((0) & 0xFF), (((0) >> 8) & 0xFF));
                    break;
            }     
            IsSliderUp = false;
            (VisualTreeHelper.GetParent(sender as Button) as StackPanel).Visibility = Visibility.Collapsed;

            // These three cases have already replaced _wtOriginalTempBitmap and the engine, so
            // they skip the copy from GetSource below.
            if (listBox1.SelectedIndex == 21 || listBox1.SelectedIndex == 22 || listBox1.SelectedIndex == 24)
            {
                return;
            }
            // A copy of the engine's result becomes the full-size image that saving encodes.
            image.Source = OriginalimageEffects.GetSource();
            _wtOriginalTempBitmap = new WriteableBitmap(image, null);
            _wtOriginalTempBitmap.Invalidate(); 

        }
        /// <summary>
        /// Full-size bitmap decoded from the opened file; both engines are built on it at open
        /// time.
        /// </summary>
        WriteableBitmap wbitmap;
        /// <summary>
        /// Full-size original kept after opening. Page-turn sizing and the scale factor in Apply
        /// read its dimensions.
        /// </summary>
        WriteableBitmap wtOriginalSourceBitmap;
        /// <summary>
        /// Set by FindTitle; opening and saving return at once while it is false.
        /// </summary>
        private bool _IsFindTitle = false;

        /// <summary>
        /// Preview engine, rebuilt by InitImageEffect over a fresh display-size copy before each
        /// preview.
        /// </summary>
        ImageEffects imageEffects;
        /// <summary>
        /// Full-size engine used by Apply; it stays null until a file is opened.
        /// </summary>
        ImageEffects OriginalimageEffects;
        /// <summary>
        /// Last clicked list item. SelectionChanged collapses its panel when another item is
        /// chosen.
        /// </summary>
        StackPanel panelOld;
        /// <summary>
        /// Display-size preview base. It is set at open time and replaced by each Apply with what
        /// image1 shows.
        /// </summary>
        WriteableBitmap _wBitampSource;
        /// <summary>
        /// Working copy of _wBitampSource that the preview engine modifies.
        /// </summary>
        WriteableBitmap _wBitampShowSource;
        /// <summary>
        /// 用于截图的外部WriteableBitmap
        /// </summary>
        WriteableBitmap _wtOriginalTempBitmap;
        private bool IsSliderUp = false;
        /// <summary>
        /// Width-to-height ratio of image1, updated in image1_SizeChanged.
        /// </summary>
        double _rate = 0;
        /// <summary>
        /// Display-size render of the opened image; item 0's preview shows it to return to the
        /// original view.
        /// </summary>
        WriteableBitmap wbOldBitmap;
        /// <summary>
        /// Reflection stored by UpdateReflection; Apply on item 21 copies it into the preview base.
        /// </summary>
        WriteableBitmap _wtMirror;
        /// <summary>
        /// Loads a JPEG or PNG and resets every bitmap and both engines from it. The previous
        /// stream is closed only when a new file is picked, so cancelling the dialog keeps the
        /// current image and stream.
        /// </summary>
        private void btnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (_IsFindTitle == false)
            {
                return;
            }
            // Collapses the selected item's panel and clears IsSliderUp before the new image is
            // loaded.
            SetListboxLostFocus();

            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "JPEG File(*.jpg)|*.jpg|PNG File(*.png)|*.png";

            if (openFile.ShowDialog() == true)
            {
              
                if (_stream != null)
                {
                    _stream.Close();
                }
                // The stream on the picked file stays open after decoding for item 0's restore.
                _stream = openFile.File.OpenRead();
                BitmapImage bitmapPicked = new BitmapImage();


                bitmapPicked.SetSource(_stream);
                {
                    // Three separate full-size copies: wbitmap for both engines,
                    // wtOriginalSourceBitmap for sizes, and _wtOriginalTempBitmap as the result
                    // that Apply and save change.
                    wbitmap = new WriteableBitmap(bitmapPicked);
                    wbitmap.Invalidate();                    
                    wtOriginalSourceBitmap = new WriteableBitmap(bitmapPicked);
                    wtOriginalSourceBitmap.Invalidate();
                    _wtOriginalTempBitmap = new WriteableBitmap(bitmapPicked);
                    _wtOriginalTempBitmap.Invalidate();
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                    image.Source = bitmapPicked;
                    // Sizes the display image against an 800x600 box while keeping its aspect
                    // ratio; images inside the box keep their size. Examples: 1600x1200 gives
                    // 800x600, 1000x500 gives 800x400, 500x900 gives about 333x600, and 400x300
                    // stays 400x300.
                    if (bitmapPicked.PixelWidth >= 800)
                    {
                        if (bitmapPicked.PixelHeight >= 600)
                        {
                            // When both dimensions reach the box, a portrait or square image is
                            // scaled to height 600 and a landscape one to width 800.
                            if (bitmapPicked.PixelHeight >= bitmapPicked.PixelWidth)
                            {
                                image.Width = 600 * ((double)bitmapPicked.PixelWidth / bitmapPicked.PixelHeight);
                                image.Height = 600;
                            }
                            else 
                            {
                                image.Width = 800;
                                image.Height = 800 * ((double)bitmapPicked.PixelHeight / bitmapPicked.PixelWidth);
                            }
                        }
                        else
                        {
                            image.Width = 800;
                            image.Height = 800 * ((double)bitmapPicked.PixelHeight / bitmapPicked.PixelWidth);
                        }
                    }
                    else if (bitmapPicked.PixelHeight >= 600)
                    {

                        image.Width = 600 * ((double)bitmapPicked.PixelWidth / bitmapPicked.PixelHeight);
                        image.Height = 600;
                    }
                    else 
                    {
                        image.Width = bitmapPicked.PixelWidth;
                        image.Height = bitmapPicked.PixelHeight;
                    }
                    
                    // The display size is stored twice. The first pair changes after a mirror
                    // Apply; the second keeps the open-time size so Apply on item 0 can restore
                    // it. The casts truncate, so 333.3 becomes 333.
                    _OpenFileThenShowWidth = (int)(image.Width);
                    _OpenFileThenShowHeight = (int)(image.Height);
                    _OldShowWidth = (int)(image.Width);
                    _OldShowHeight = (int)(image.Height);
                    // Rendering the sized Image control produces the display-size bitmaps that
                    // previews start from.
                    _wBitampSource = new WriteableBitmap(image, null);
                    _wBitampSource.Invalidate();
                    _wBitampShowSource = new WriteableBitmap(image, null);
                    _wBitampShowSource.Invalidate();
                    // Both engines start on the same full-size wbitmap. The preview engine is
                    // rebuilt over the display copy as soon as a preview runs.
                    imageEffects = new ImageEffects(wbitmap);
                    OriginalimageEffects = new ImageEffects(wbitmap);
                    OriginalimageEffects.SetKey(7755);
                    OriginalimageEffects.SetChoose(wbitmap, (0 & 0xFF), ((0 >> 8) & 0xFF));
                    wbOldBitmap = new WriteableBitmap(image, null);
                    wbOldBitmap.Invalidate();
                    // wbOldBitmap is shown first, and item 0's preview returns to it.
                    image1.Source = wbOldBitmap;
                    imageEffects.SetKey(7755);
                    imageEffects.SetChoose(wbitmap, (0 & 0xFF), ((0 >> 8) & 0xFF));
                    // A new file clears the mirror state, so page turn uses the full width.
                    isMirror = false;

                }
            }
        }

        void AddListBoxItems()
        {
        }

        /// <summary>
        /// Save starts the credential chain: Loading, then Connect, then
        /// loginClient_OpenReadCompleted, then saveJpeg, then functionDialog_Closed.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Loading();
        }

        /// <summary>
        /// Runs when the save options window closes and does nothing unless it was confirmed. It
        /// can resize the full-size result, writes it as a JPEG through a save dialog, and then
        /// builds a reduced copy for an optional upload.
        /// </summary>
        private void functionDialog_Closed(object sender, EventArgs args)
        {
            if ((sender as FunctionSetWindow).DialogResult == true)
            {
                var imageQuality = (sender as FunctionSetWindow)._iJPEGQuality;

                var imageWidth = (sender as FunctionSetWindow).iWidth;
                var imageHeight = (sender as FunctionSetWindow).iHeight;

                var isUploadImage = (sender as FunctionSetWindow)._bIsUpload;

                var saveFileName = (sender as FunctionSetWindow)._strNameSuffix;

                // A custom size stretches the result to the chosen width and height with
                // Stretch.Fill, ignoring the aspect ratio. The resized bitmap replaces
                // _wtOriginalTempBitmap, so later saves and applies start from it.
                if ((sender as FunctionSetWindow)._bIsCustomSize)
                {
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                    image.Source = _wtOriginalTempBitmap;
                    image.Width = imageWidth;
                    image.Height = imageHeight;
                    image.Stretch = Stretch.Fill;

                    _wtOriginalTempBitmap = new WriteableBitmap(image, null);
                    
                    
                    _wtOriginalTempBitmap.Invalidate();

                     
                }

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Jpeg File(*.jpg)|*.jpg";
                // The file is written only when the user confirms this dialog; the upload steps
                // below run either way.
                if (saveFileDialog.ShowDialog() == true)
                {
                    System.IO.Stream st = saveFileDialog.OpenFile();
                    JpegEncoder enc = new JpegEncoder();
                    // The JPEG quality comes from the options window.
                    enc.Quality = imageQuality;
                    ViscomsoftImageExt.ExtendedImage img = _wtOriginalTempBitmap.ToImage();
                    enc.Encode(img, st);
                    st.Close();
                }

                // The current seconds value, 0 to 59, is passed to the upload window as its
                // number.
                int uploadNumber = DateTime.Now.Second;
                JpegEncoder enc2 = new JpegEncoder();
                // The reduced copy is encoded to a string and then decoded from Base64 into bytes.
                // EncodeToString must therefore return Base64 text, or FromBase64String throws.
                string uploadImage = enc2.EncodeToString(ReduceUploadImageSize(_wtOriginalTempBitmap));

                byte[] _src = Convert.FromBase64String(uploadImage);
                Stream s = new MemoryStream(_src);

                // The upload window opens only when the encoded bytes are non-empty and the user
                // asked for an upload.
                if (s != null && s.Length > 0)
                {
                    if (isUploadImage)
                    {
                        UploadImageWindow uploadWindow = new UploadImageWindow(uploadNumber, s, strUserName, strPassword);
                        uploadWindow.Show();
                    }
                }
            }
            

        }

        /// <summary>
        /// Shrinks large images before upload by rendering them through a stretched Image control.
        /// If either side exceeds 2000 pixels, both sides are scaled by 0.6, so 2400x1600 becomes
        /// 1440x960. Otherwise, if either side exceeds 1000, they are scaled by 0.4, so 1200x800
        /// becomes 480x320. Smaller images are rendered at their own size.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap ReduceUploadImageSize(System.Windows.Media.Imaging.WriteableBitmap wtsave)
        {
            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
            image.Source = wtsave;
            image.Width = wtsave.PixelWidth;
            image.Height = wtsave.PixelHeight;

            if (wtsave.PixelWidth > 2000 || wtsave.PixelHeight > 2000)
            {
                image.Width = wtsave.PixelWidth * 0.6;
                image.Height = wtsave.PixelHeight * 0.6;
                image.Stretch = Stretch.Fill;
            }
            else if (wtsave.PixelWidth > 1000 || wtsave.PixelHeight > 1000)
            {
                image.Width = wtsave.PixelWidth * 0.4;
                image.Height = wtsave.PixelHeight * 0.4;
                image.Stretch = Stretch.Fill;
            }

            WriteableBitmap wb = new WriteableBitmap(image, null);
            wb.Invalidate();

            return wb;
        }

        /// <summary>
        /// Sizes the page-turn canvas. With isSave, the size comes from the full-size original,
        /// using 60% of its width after a mirror to match UpdateReflection's output. Otherwise the
        /// given size is used; iwidth and iheight matter only in that branch.
        /// </summary>
        void ChangePageTurnCanvasSize(bool isSave,int iwidth, int iheight)
        {
            if (isSave)
            {
                if (isMirror)
                {
                    _pageturnCanvasWidth = Convert.ToInt32(wtOriginalSourceBitmap.PixelWidth * 0.6);
                    _PageTurnCanvas.Width = Convert.ToInt32(wtOriginalSourceBitmap.PixelWidth * 0.6);
                }
                else
                {
                    _pageturnCanvasWidth = wtOriginalSourceBitmap.PixelWidth;
                    _PageTurnCanvas.Width = wtOriginalSourceBitmap.PixelWidth;
                }
                _pageturnCanvasHeight = wtOriginalSourceBitmap.PixelHeight;
                _PageTurnCanvas.Height = wtOriginalSourceBitmap.PixelHeight;
            }
            else
            {
                _pageturnCanvasWidth = iwidth;
                _pageturnCanvasHeight = iheight;
                _PageTurnCanvas.Width = iwidth;
                _PageTurnCanvas.Height =iheight;   
            }
        }
        #region Page turn.

        /// <summary>
        /// Off-screen canvas holding the four spreads. PageTurnEffect is initialized on it, and its
        /// TurnPage result is shown as an image source.
        /// </summary>
        Canvas _PageTurnCanvas;

        PageTurnEffect _ptf;

        /// <summary>
        /// First spread: the left and right halves of the image.
        /// </summary>
        Canvas Spread0a;
        Canvas Spread0b;

        /// <summary>
        /// Second spread: two blank white pages.
        /// </summary>
        Canvas Spread1a;
        Canvas Spread1b;


        void ucImageViewer_Loaded(object sender, RoutedEventArgs e)
        {
      
        }


        /// <summary>
        /// Collapses the previously clicked item's panel and resets the working copy
        /// _wBitampShowSource from _wBitampSource, so the unapplied preview is dropped from the
        /// working copy.
        /// </summary>
        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (panelOld != null)
            {
                panelOld.Children[1].Visibility = Visibility.Collapsed;
                IsSliderUp = false;

                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                image.Source = _wBitampSource;
                _wBitampShowSource = new WriteableBitmap(image, null);
                _wBitampShowSource.Invalidate();
            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Set by Apply on item 21 and cleared at open time and by Apply on item 0; only
        /// ChangePageTurnCanvasSize reads it.
        /// </summary>
        bool isMirror = false;
         int _OpenFileThenShowWidth;
         int _OpenFileThenShowHeight;
         int _OldShowWidth;
         int _OldShowHeight;

        /// <summary>
        /// Clicking an item shows its control panel, sets up its slider and draws a default preview
        /// on image1. It returns early after a slider release, while IsSliderUp is set. It draws
        /// nothing before a file is opened, because imageEffects is still null.
        /// </summary>
        private void listBox1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            if (IsSliderUp)
            {
                return;

            }
            if (listBox1 == null || listBox1.SelectedItem == null)
                return;
            StackPanel item = ((StackPanel)(listBox1.SelectedItem));
            // Remembered so that SelectionChanged can collapse this panel later.
            panelOld = listBox1.SelectedItem as StackPanel;
            if ((item.Children[1]).Visibility == Visibility.Collapsed)
            {
                (item.Children[1]).Visibility = Visibility.Visible;
            }

            // Item 0 has no strength. A label is added once, because FindName finds it on later
            // clicks; the slider is hidden and the buttons are moved down into its place.
            if (listBox1.SelectedIndex == 0)
            {
                if (((StackPanel)item.Children[1]).FindName("TextBlock") == null)
                {

                    TextBlock txtBlock = new TextBlock();
                    txtBlock.Name = "TextBlock";
                    txtBlock.Text = (System.Windows.Application.Current as App)._ResourcesStrins.strOriginalPhoto;
                    txtBlock.FontSize = 10;
                    txtBlock.Height = 15;
                    txtBlock.Margin = new Thickness(80, - 110, 0, 0);
                    (item.Children[1] as StackPanel).Children.Add(txtBlock);
                    txtBlock.Visibility = Visibility.Visible;

                }
                (((StackPanel)item.Children[1]).Children[0] as Slider).Visibility = Visibility.Collapsed;
                (((StackPanel)item.Children[1]).Children[1] as Button).Margin = new Thickness(-115, 40, 0, 0);
                (((StackPanel)item.Children[1]).Children[2] as Button).Margin = new Thickness(60, -30, 0, 0);

            }
           
            // Each case rebuilds the preview engine, applies the effect at a default strength,
            // shows the result and sets the slider's range and start value, so that Apply with an
            // untouched slider reproduces the preview.
            if (imageEffects != null)
            {
                switch (listBox1.SelectedIndex)
                {

                    case 0:
                        // Returns to the original view without touching the full-size image; only
                        // Apply on this item restores that.
                        image1.Source = wbOldBitmap;
                        InitImageEffect();
                        break;
                    case 1:
                        InitImageEffect();
                        imageEffects.Hue(123, 123, 123);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 123;

                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Hue_ValueChanged);
                        break;
                    case 2:
                        InitImageEffect();
                        imageEffects.Invert();
                        image1.Source = imageEffects.GetSource();
                        ((StackPanel)item.Children[1]).Children[0].Visibility = Visibility.Collapsed;
                        break;
                    case 3:
                        InitImageEffect();
                        imageEffects.Brightness(0, 0, 123);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 123;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Blue_ValueChanged);
                        break;
                    case 4:
                        InitImageEffect();
                        imageEffects.Twirl(90);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 360;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 90;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Twirl_ValueChanged);

                        break;
                    case 5:
                        InitImageEffect();
                        imageEffects.Brightness(200, 200, 200);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = -255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 200;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Brightness_ValueChanged);

                        break;
                    case 6:
                        InitImageEffect();
                        imageEffects.Brightness(123, 0, 0);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 123;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Red_ValueChanged);

                        break;
                    case 7:
                        InitImageEffect();
                        imageEffects.Brightness(0, 123, 0);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 123;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Green_ValueChanged);

                        break;
                    case 8:
                        InitImageEffect();
                        int monochrome_newcolor = unchecked((int)0xffffffff);
                        int monochrome_replaceblackcolor = unchecked((int)0xff000000);
                        imageEffects.Monochrome(100, monochrome_newcolor, monochrome_replaceblackcolor);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 100;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Monochrome_ValueChanged);
                        break;
                    case 9:
                        InitImageEffect();
                        imageEffects.Blur(5);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 50;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 1;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 5;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Blur_ValueChanged);
                        break;
                    case 10:
                        InitImageEffect();
                        imageEffects.Lightness(100, 100, 100);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 100;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Lightness_ValueChanged);
                        break;
                    // The emboss slider runs from 1 to 5 with LargeChange 0.5. The handler
                    // truncates with (int), so 1.5 and 1.0 give the same effect.
                    case 11:
                        InitImageEffect();
                        imageEffects.Emboss(5, 1);
                        image1.Source = imageEffects.GetSource();

                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 5;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 1;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 5;

                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Emboss_ValueChanged);
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).LargeChange = 0.5;

                        break;
                    case 12:
                        InitImageEffect();
                        imageEffects.Diffuse(3);
                        image1.Source = imageEffects.GetSource();

                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 50;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 3;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Diffuse_ValueChanged);

                        break;
                    // Mosaic's first argument is fixed at 0 and only the second follows the
                    // slider, in both preview and Apply.
                    case 13:
                        InitImageEffect();
                        imageEffects.Mosaic(0, 5);
                        image1.Source = imageEffects.GetSource();

                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 20;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 5;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Mosaic_ValueChanged);

                        break;
                    case 14:
                        InitImageEffect();
                        imageEffects.FocalBW();
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Visibility = Visibility.Collapsed;
                        break;
                    case 15:
                        InitImageEffect();
                        imageEffects.Noise(0, 200);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 800;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 200;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Noise_ValueChanged);

                        break;
                    // Sharpen has no strength, so the slider is hidden and a button named Sharpen
                    // is added once. Each press runs Sharpen on the current preview engine without
                    // calling InitImageEffect, so it works on the engine's current state rather
                    // than on a fresh copy.
                    case 16:
                        InitImageEffect();
                        imageEffects.Sharpen();
                        image1.Source = imageEffects.GetSource();
                        if (((StackPanel)item.Children[1]).FindName("Sharpen") == null)
                        {
                            Button SharpenButton = new Button();
                            SharpenButton.Name = "Sharpen";
                            SharpenButton.Width = 70;
                            SharpenButton.Height = 25;
                            SharpenButton.Content = (System.Windows.Application.Current as App)._ResourcesStrins.strSharpen;
                            SharpenButton.Margin = new Thickness(-10, 3, 0, 0);
                            SharpenButton.Click += new RoutedEventHandler(btnSharpen_Click);

                            ((StackPanel)item.Children[1]).Height = 72;
                            (item.Children[1] as StackPanel).Children.Add(SharpenButton);
                            ((Slider)(((StackPanel)item.Children[1]).Children[0])).Visibility = Visibility.Collapsed;
                            SharpenButton.Visibility = Visibility.Visible;
                        }
                        break;
                    // SharpenEdge keeps its slider and adds a button once. The panel is made 90
                    // high to fit the extra row.
                    case 17:
                        InitImageEffect();
                        imageEffects.SharpenEdge(100);
                        image1.Source = imageEffects.GetSource();

                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 200;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 100;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(SharpenEdge_ValueChanged);

                        if (((StackPanel)item.Children[1]).FindName("SharpenEdge") == null)
                        {
                            Button SharpenEdgeButton = new Button();
                            SharpenEdgeButton.Name = "SharpenEdge";
                            SharpenEdgeButton.Width = 90;
                            SharpenEdgeButton.Height = 25;
                            SharpenEdgeButton.Content = (System.Windows.Application.Current as App)._ResourcesStrins.strSharpenEdge;
                            SharpenEdgeButton.Margin = new Thickness(-10, 3, 0, 0);
                            SharpenEdgeButton.Click += new RoutedEventHandler(btnSharpenEdge_Click);

                            (item.Children[1] as StackPanel).Children.Add(SharpenEdgeButton);
                            SharpenEdgeButton.Visibility = Visibility.Visible;
                        }

                        ((StackPanel)item.Children[1]).Height = 90;
                        break;
                    // The gamma slider is in tenths: the range 1 to 30 maps to 0.1 to 3.0, and the
                    // start value 8 is 0.8.
                    case 18:
                        InitImageEffect();
                        imageEffects.Gamma(0.8);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 30;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 1;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 8;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Gamma_ValueChanged);
                        break;
                    case 19:
                        InitImageEffect();
                        imageEffects.Contrast(120);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 500;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 1;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 120;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Contrast_ValueChanged);
                        break;
                    case 20:
                        InitImageEffect();
                        imageEffects.Desaturate();
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Visibility = Visibility.Collapsed;
                        break;
                    // The mirror preview works on the display-size base. UpdateReflection also
                    // stores _wtMirror, which Apply reads.
                    case 21:
                        InitImageEffect();
                        image1.Source = UpdateReflection(_wBitampSource);
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Visibility = Visibility.Collapsed;
                        break;
                    // The tile preview starts at 4 tiles. SmallChange 4 steps the slider through
                    // multiples of four, and FourBitmap_ValueChanged ignores counts other than 4,
                    // 8, 12, 16 and 32.
                    case 22:
                        InitImageEffect();
                        image1.Source = FourBitmap(_wBitampSource, 4);
                        _numSamesize = 4;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 32;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 4;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 4;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(FourBitmap_ValueChanged);
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).SmallChange = 4;
                        break;
                    // Only the first channel argument follows the slider; the other two stay at 75
                    // and 187 in preview and Apply.
                    case 23:
                        InitImageEffect();
                        imageEffects.Brightness(141, 75, 187);
                        image1.Source = imageEffects.GetSource();
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 255;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 0;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 141;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(Purple_ValueChanged);
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).LargeChange = 20;

                        break;
                    // Page-turn preview: the canvas is sized to the display image, emptied,
                    // refilled with the current preview base and turned to 125, which is also the
                    // slider's start value.
                    case 24: ChangePageTurnCanvasSize(false, _OpenFileThenShowWidth, _OpenFileThenShowHeight);
                        ClearAllCanvas();
                        InitCanvas(_wBitampSource);
                        image1.Source = _ptf.TurnPage(125);
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Maximum = 478;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Minimum = 35;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).Value = 125;
                        ((Slider)(((StackPanel)item.Children[1]).Children[0])).ValueChanged += new RoutedPropertyChangedEventHandler<double>(TurnPage_ValueChanged);
                        break;

                }
            }
        }
        /// <summary>
        /// Rebuilds the whole page-turn setup on every slider change, because InitCanvas needs
        /// emptied canvases and creates a new PageTurnEffect each time.
        /// </summary>
        void TurnPage_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ChangePageTurnCanvasSize(false, _OpenFileThenShowWidth, _OpenFileThenShowHeight);
            ClearAllCanvas();
            InitCanvas(_wBitampSource);
                    image1.Source = _ptf.TurnPage(e.NewValue);
        }

        void Purple_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Brightness((int)e.NewValue, 75, 187);
            image1.Source = imageEffects.GetSource();
        }
        /// <summary>
        /// Acts only on the five counts that FourBitmap handles. A slider value such as 20 leaves
        /// the previous tiling on screen and _numSamesize unchanged.
        /// </summary>
        void FourBitmap_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            if ((int)e.NewValue == 4 || (int)e.NewValue == 8 || (int)e.NewValue == 12 || (int)e.NewValue == 16 || (int)e.NewValue == 32)
            {
                _numSamesize = (int)e.NewValue;
                image1.Source = FourBitmap(_wBitampSource, (int)e.NewValue);
            }
        }

        /// <summary>
        /// Applies edge sharpening at the last slider strength to the current preview engine
        /// without resetting it first.
        /// </summary>
        void btnSharpenEdge_Click(object sender, RoutedEventArgs e)
        {

            imageEffects.SharpenEdge(SharpEdge);
            image1.Source = imageEffects.GetSource();


        }

        void btnSharpen_Click(object sender, RoutedEventArgs e)
        {
            imageEffects.Sharpen();
            image1.Source = imageEffects.GetSource();
        }

        /// <summary>
        /// The value-changed handlers share one pattern: rebuild the preview engine from
        /// _wBitampSource, apply the effect at the new value and show it. Each slider move
        /// therefore starts from the same base rather than from the previous move's result.
        /// </summary>
        void Hue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Hue((int)e.NewValue, (int)e.NewValue, (int)e.NewValue);
            image1.Source = imageEffects.GetSource();
        }
        void Brightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Brightness((int)e.NewValue, (int)e.NewValue, (int)e.NewValue);
            image1.Source = imageEffects.GetSource();
        }
        void Red_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Brightness((int)e.NewValue, 0, 0);
            image1.Source = imageEffects.GetSource();
        }
        void Green_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Brightness(0, (int)e.NewValue, 0);
            image1.Source = imageEffects.GetSource();
        }
        void Blue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Brightness(0, 0, (int)e.NewValue);
            image1.Source = imageEffects.GetSource();
        }
        void Twirl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Twirl((int)e.NewValue);
            image1.Source = imageEffects.GetSource();
        }
        void Monochrome_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            int monochrome_newcolor = unchecked((int)0xffffffff);
            int monochrome_replaceblackcolor = unchecked((int)0xff000000);
            imageEffects.Monochrome((int)e.NewValue, monochrome_newcolor, monochrome_replaceblackcolor);
            image1.Source = imageEffects.GetSource();

        }
        void Blur_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Blur((int)e.NewValue);
            image1.Source = imageEffects.GetSource();

        }
        void Emboss_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Emboss((int)e.NewValue, 1);
            image1.Source = imageEffects.GetSource();

        }
        void Diffuse_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Diffuse((int)e.NewValue);
            image1.Source = imageEffects.GetSource();

        }
        void Mosaic_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Mosaic(0, (int)e.NewValue);
            image1.Source = imageEffects.GetSource();

        }
        void Noise_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Noise(0, (int)e.NewValue);
            image1.Source = imageEffects.GetSource();

        }

        /// <summary>
        /// Stores the value so that btnSharpenEdge_Click reuses it.
        /// </summary>
        void SharpenEdge_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SharpEdge = (int)e.NewValue;
            InitImageEffect();
            imageEffects.SharpenEdge((int)e.NewValue);
            image1.Source = imageEffects.GetSource();

        }
        /// <summary>
        /// Slider tenths become the gamma: 15 gives 1.5.
        /// </summary>
        void Gamma_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Gamma(e.NewValue / 10);
            image1.Source = imageEffects.GetSource();
        }
        void Contrast_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Contrast(e.NewValue);
            image1.Source = imageEffects.GetSource();
        }
        void Lightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            InitImageEffect();
            imageEffects.Lightness((int)e.NewValue, (int)e.NewValue, (int)e.NewValue);
            image1.Source = imageEffects.GetSource();
        }

        #region

        /// <summary>
        /// Makes a fresh working copy of _wBitampSource and a new preview engine over it, so the
        /// next effect applies to that copy. The key and the zero choose arguments match every
        /// other engine set up in this class.
        /// </summary>
        void InitImageEffect()
        {
            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
            image.Source = _wBitampSource;
            _wBitampShowSource = new WriteableBitmap(image, null);
            _wBitampShowSource.Invalidate();
            imageEffects = new ImageEffects(_wBitampShowSource);
            imageEffects.SetKey(7755);
            imageEffects.SetChoose(_wBitampShowSource, (0 & 0xFF), ((0 >> 8) & 0xFF));
        }

       
        /// <summary>
        /// Tiles wtSource into a grid of val copies in a bitmap the same size as the source, by
        /// rendering one shrunken Image at several offsets. A count of 4 gives 2x2, 8 gives 4
        /// columns by 2 rows, 12 gives 4 by 3, 16 gives 4 by 4, and 32 gives 4 by 8. Any other
        /// count leaves the offsets at 0 and the Image unsized.
        /// </summary>
        private WriteableBitmap FourBitmap(WriteableBitmap wtSource, int val)
        {
            WriteableBitmap wbNew = new WriteableBitmap(wtSource.PixelWidth, wtSource.PixelHeight);
            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
            image.Source = wtSource;
            image.Stretch = Stretch.Fill;

            int _numPointMovex = 0;
            int _numPointMovey = 0;

            // The tile size equals the step between tiles, so neighbouring tiles touch. For
            // 800x600 with val 12, each tile is 200x200, placed at X = 0, 200, 400, 600 and Y = 0,
            // 200, 400.
            switch (val)
            {
                case 4:
                    _numPointMovex = wtSource.PixelWidth / 2;
                    _numPointMovey = wtSource.PixelHeight / 2;
                    image.Width = (wtSource.PixelWidth / 2);
                    image.Height = (wtSource.PixelHeight / 2);
                    break;
                case 8:
                    _numPointMovex = wtSource.PixelWidth / 4;
                    _numPointMovey = wtSource.PixelHeight / 2;
                    image.Width = (wtSource.PixelWidth / 4);
                    image.Height = (wtSource.PixelHeight / 2);
                    break;
                case 12:
                    _numPointMovex = wtSource.PixelWidth / 4;
                    _numPointMovey = wtSource.PixelHeight / 3;
                    image.Width = (wtSource.PixelWidth / 4);
                    image.Height = (wtSource.PixelHeight / 3);
                    break;
                case 16:
                    _numPointMovex = wtSource.PixelWidth / 4;
                    _numPointMovey = wtSource.PixelHeight / 4;
                    image.Width = (wtSource.PixelWidth / 4);
                    image.Height = (wtSource.PixelHeight / 4);
                    break;
                case 32:
                    _numPointMovex = wtSource.PixelWidth / 4;
                    _numPointMovey = wtSource.PixelHeight / 8;
                    image.Width = (wtSource.PixelWidth / 4);
                    image.Height = (wtSource.PixelHeight / 8);
                    break;

            }


            // In the 2x2 case, m runs over columns and n over rows; in the general case, m runs
            // over val / 4 rows and n over four columns.
            if (val == 4)
            {
                for (int m = 0; m < 2; m++)
                {
                    for (int n = 0; n < 2; n++)
                    {
                        TranslateTransform translateTransform = new TranslateTransform();
                        translateTransform.X = m * _numPointMovex;
                        translateTransform.Y = n * _numPointMovey;

                        // Each Render adds one tile to the same target bitmap.
                        wbNew.Render(image, translateTransform);
                        wbNew.Invalidate();
                    }
                }
            }
            else
            {
                for (int m = 0; m < (val / 4); m++)
                {
                    for (int n = 0; n < 4; n++)
                    {
                        TranslateTransform translateTransform = new TranslateTransform();
                        translateTransform.X = n * _numPointMovex;
                        translateTransform.Y = m * _numPointMovey;

                        wbNew.Render(image, translateTransform);
                        wbNew.Invalidate();
                    }
                }
            }


            return wbNew;
        }

        /// <summary>
        /// Builds the mirror image. The source is drawn at 60% size at the top of a bitmap that is
        /// 60% as wide as the source and full height. A flipped, rippled copy is then stretched
        /// into the remaining bottom 40%. For 800x600 the target is 480x600, the top image is
        /// 480x360, and the reflection is 480x240 placed at y 360. The result is also copied into
        /// _wtMirror for Apply.
        /// </summary>
        private WriteableBitmap UpdateReflection(WriteableBitmap wtSource)
        {
            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
            image.Stretch = Stretch.Fill;
            image.Source = wtSource;
            image.Width = wtSource.PixelWidth * 0.6;
            image.Height = wtSource.PixelHeight * 0.6;

            WriteableBitmap target = new WriteableBitmap((int)image.Width, wtSource.PixelHeight);
            target.Render(image, null);
            target.Invalidate();

            // Pixel source for the reflection: the same 60% image rendered at its own size.
            WriteableBitmap source = new WriteableBitmap(image, null);



            // The ripple bitmap is one row taller than the shrunken image.
            WriteableBitmap wave = new WriteableBitmap((int)image.Width, (int)image.Height + 1);

            // Each destination row y takes a whole source row counted from the bottom, so the copy
            // is flipped vertically, and the ripple offset dy shifts which row is read. Example:
            // ripple 1.5 with amplitude 2 gives dy = (int)3.0 = 3.
            for (int y = 0; y < wave.PixelHeight; y++)
            {
                double amplitude = ComputeAmplitude(y, wave.PixelHeight);
                double ripple = ComputeRipple(y, wave.PixelHeight, 14.8);


                int dy = (int)(ripple * amplitude);

                // Example with 360 source rows and 361 wave rows: y 0 and dy 0 give sy 359, the
                // bottom row; y 360 gives 359 - 129600 / 361 = 359 - 359 = 0, the top row.
                int sy = source.PixelHeight - 1 - (y + dy) * source.PixelHeight / wave.PixelHeight;
                // Clamped to the source rows, so offsets near either edge stay inside the pixel
                // array.
                sy = Math.Min(source.PixelHeight - 1, Math.Max(0, sy));

                // Copies one run of wave.PixelWidth pixels starting at source row sy into
                // destination row y.
                int sourceOffset = sy * source.PixelWidth;
                int destOffset = y * wave.PixelWidth;

                for (int x = 0; x < wave.PixelWidth; x++)
                {
                    wave.Pixels[destOffset++] = source.Pixels[sourceOffset++];
                }
            }

            wave.Invalidate();

            #region Add relection


            System.Windows.Controls.Image image2 = new System.Windows.Controls.Image();
            image2.Source = wave;
            image2.Stretch = Stretch.Fill;
            image2.Width = wtSource.PixelWidth * 0.6;
            image2.Height = wtSource.PixelHeight * 0.4;

            TranslateTransform tt = new TranslateTransform();
            tt.X = 0;
            // The reflection starts where the 60%-high top image ends.
            tt.Y = wtSource.PixelHeight * 0.6;
            target.Render(image2, tt);
            target.Invalidate();
            #endregion


            System.Windows.Controls.Image tempImage2 = new System.Windows.Controls.Image();
            tempImage2.Source = target;
            // _wtMirror is a rendered copy of target, so Apply on item 21 reads a separate bitmap.
            _wtMirror = new WriteableBitmap(tempImage2, null);
            _wtMirror.Invalidate();
            return target;

        }

        /// <summary>
        /// Ripple scale that grows linearly down the image: y 0 gives 1, y = height / 2 gives 2,
        /// and y = height gives 3.
        /// </summary>
        private double ComputeAmplitude(int y, int height)
        {
            return (double)(y * 2) / height + 1;
        }

        /// <summary>
        /// Sum of three sine waves of rising frequency over the row fraction y / height, with time
        /// as a fixed phase (14.8 in the only call). The sum stays between -3 and 3, so dy stays
        /// within about nine rows.
        /// </summary>
        private double ComputeRipple(int y, int height, double time)
        {
            double waveCount = (double)y / height;

            return
                Math.Sin(time + waveCount * 16) +
                Math.Sin(time + waveCount * 30) +
                Math.Sin(time + waveCount * 62) ;
        }
        #endregion

        /// <summary>
        /// Keeps image1's width-to-height ratio in _rate.
        /// </summary>
        private void image1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _rate = image1.Width / image1.Height;

        }

        private void listBox1_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        #region Set ListBoxItem LostFocus
        /// <summary>
        /// Hides the selected item's control panel and clears IsSliderUp. It is called before
        /// opening a file and before showing the save options window.
        /// </summary>
        private void SetListboxLostFocus()
        {
            IsSliderUp = false;
            if (listBox1 == null || listBox1.SelectedItem == null)
                return;
            StackPanel item = ((StackPanel)(listBox1.SelectedItem));
            if ((item.Children[1]).Visibility == Visibility.Visible)
            {
                (item.Children[1]).Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Page turn


        /// <summary>
        /// Fills the page-turn canvas. Spread 0 holds the left and right halves of bitmapSource
        /// from CutBitmap, and spread 1 holds two blank white pages. The z-order 3, 2, 1, 0 puts
        /// the right half on top and the blank right page at the bottom. ClearAllCanvas must run
        /// first, because the spreads are reused and a Silverlight element cannot be added to a
        /// second parent.
        /// </summary>
        void InitCanvas(WriteableBitmap bitmapSource)
        {
            System.Windows.Controls.Image img;
            img = new System.Windows.Controls.Image();
            img.Source = CutBitmap(bitmapSource, 0);

            // Each half-page is stretched to half the canvas width and to its full height.
            img.Width = _pageturnCanvasWidth / 2;
            img.Height = _pageturnCanvasHeight;

            Spread0a.Children.Add(img);
            Spread0a.Width = _pageturnCanvasWidth / 2;
            Spread0a.Height = _pageturnCanvasHeight;


            _PageTurnCanvas.Children.Add(Spread0a);

            Spread0a.SetValue(Canvas.LeftProperty, (double)0);
            Spread0a.SetValue(Canvas.TopProperty, (double)0);
            Spread0a.SetValue(Canvas.ZIndexProperty, 2);

            img = new System.Windows.Controls.Image();
            img.Source = CutBitmap(bitmapSource, 1);
            img.Width = _pageturnCanvasWidth / 2;
            img.Height = _pageturnCanvasHeight;

            Spread0b.Children.Add(img);
            Spread0b.Width = _pageturnCanvasWidth / 2;
            Spread0b.Height = _pageturnCanvasHeight;
            _PageTurnCanvas.Children.Add(Spread0b);

            Spread0b.SetValue(Canvas.LeftProperty, (double)_pageturnCanvasWidth / 2);
            Spread0b.SetValue(Canvas.TopProperty, (double)0);
            Spread0b.SetValue(Canvas.ZIndexProperty, 3);

            Canvas canvas = new Canvas();
            canvas.Background = new SolidColorBrush(Colors.White);
            canvas.Width = _pageturnCanvasWidth / 2;
            canvas.Height = _pageturnCanvasHeight;

            // One white bitmap, rendered from a plain white canvas, serves both blank pages.
            WriteableBitmap wb = new WriteableBitmap(canvas, null);
            wb.Invalidate();

            System.Windows.Controls.Image img3 = new System.Windows.Controls.Image();
            img3.Source = wb;

            img3.Width = _pageturnCanvasWidth / 2;
            img3.Height = _pageturnCanvasHeight;
            Spread1a.Children.Add(img3);
            img3.Visibility = Visibility.Visible;
            Spread1a.Width = _pageturnCanvasWidth / 2;
            Spread1a.Height = _pageturnCanvasHeight;
            _PageTurnCanvas.Children.Add(Spread1a);
            Spread1a.Visibility = Visibility.Visible;
            Spread1a.SetValue(Canvas.LeftProperty, (double)0);
            Spread1a.SetValue(Canvas.TopProperty, (double)0);
            Spread1a.SetValue(Canvas.ZIndexProperty, 1);

            System.Windows.Controls.Image img4 = new System.Windows.Controls.Image();
            img4.Source = wb;

            img4.Width = _pageturnCanvasWidth / 2;
            img4.Height = _pageturnCanvasHeight;
            Spread1b.Children.Add(img4);
            img4.Visibility = Visibility.Visible;
            Spread1b.Width = _pageturnCanvasWidth / 2;
            Spread1b.Height = _pageturnCanvasHeight;
            _PageTurnCanvas.Children.Add(Spread1b);
            Spread1b.Visibility = Visibility.Visible;
            Spread1b.SetValue(Canvas.LeftProperty, (double)_pageturnCanvasWidth / 2);
            Spread1b.SetValue(Canvas.TopProperty, (double)0);
            Spread1b.SetValue(Canvas.ZIndexProperty, 0);
            // A new effect object is made over the two spreads each time; callers then display its
            // TurnPage result.
            _ptf = new PageTurnEffect();
            _ptf.AddSpread(Spread0a, Spread0b);
            _ptf.AddSpread(Spread1a, Spread1b);
            _ptf.Initialize(_PageTurnCanvas);
            _ptf.Sensitivity = 1.2;
            _ptf._turning = true;

        }


        /// <summary>
        /// Copies one half of wtSource into a bitmap half as wide. Index 0 copies the left half;
        /// any other index copies the right half, shifted to start at column 0. For an odd width
        /// the last column is dropped, so both halves have PixelWidth / 2 columns. Example: width
        /// 801 gives halves of 400 columns, 0 to 399 for index 0 and 400 to 799 for index 1, and
        /// column 800 is skipped.
        /// </summary>
        WriteableBitmap CutBitmap(WriteableBitmap wtSource, int index)
        {
            WriteableBitmap wbTarget = new WriteableBitmap(wtSource.PixelWidth / 2, wtSource.PixelHeight);
            int width = wtSource.PixelWidth;
            int movel = 0;
            if (index == 0)
            {
                movel = wtSource.PixelWidth / 2;
            }
            else
            {
                movel = 0;
            }
            if (wtSource.PixelWidth % 2 != 0)
            {
                width = wtSource.PixelWidth - 1;
            }

            for (int y = 0; y < wtSource.PixelHeight; y++)
            {
                // Index 0 runs x from 0 up to half the width; index 1 runs x from half the width
                // up to the even width.
                for (int x = wtSource.PixelWidth / 2 - movel; x < (width - movel); x++)
                {
                    int curColor = wtSource.Pixels[y * wtSource.PixelWidth + x];
                    if (index == 0)
                    {
                        wbTarget.Pixels[y * wbTarget.PixelWidth + x] = curColor;
                    }
                    else
                    {
                        wbTarget.Pixels[y * wbTarget.PixelWidth + (x - wbTarget.PixelWidth)] = curColor;
                    }
                }
            }
            wbTarget.Invalidate();
            return wbTarget;
        }

        /// <summary>
        /// Empties the page-turn canvas and every spread and drops the effect object, so InitCanvas
        /// can add the same spread canvases again.
        /// </summary>
        void ClearAllCanvas()
        {
            _PageTurnCanvas.Children.Clear();
            Spread0a.Children.Clear();
            Spread0b.Children.Clear();
            Spread1a.Children.Clear();
            Spread1b.Children.Clear();

            _ptf = null;
        }


        #endregion

        /// <summary>
        /// Clicking the message banner closes it early and continues the same way the timer tick
        /// does.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _TimerShowMessage.Stop();
            StackMessageBox.Visibility = Visibility.Collapsed;
            ShowLoginUI();
            return;
        }

        private bool _bIsNeedLogin = false;
        /// <summary>
        /// Does nothing unless a login is needed. The first time, it also opens the sign-up page in
        /// a new browser window and clears _bIsConnectHttp so this happens once. It then shows the
        /// login dialog and listens for its message and close events.
        /// </summary>
        private void ShowLoginUI()
        {
            if (_bIsNeedLogin)
            {
                if (_bIsConnectHttp)
                {
                    _bIsConnectHttp = false;
                    // The sign-up page is opened by clicking a hyperlink button from code,
                    // targeting a new window.
                    MyHyperlinkButton hyperlink = new MyHyperlinkButton();

                    hyperlink.NavigateUri = new Uri("http://www.photo-gallery.example/social-galleries/index.php/signup");
                    hyperlink.TargetName = "_blank";
                    hyperlink.ClickMe();
                }

                Login loginDialog = new Login();
                loginDialog.MessageBoxChange += new EventHandler<EventArgs>(loginDialog_MessageBoxChange);
                loginDialog.Show();
                loginDialog.Closed += new EventHandler(loginDialog_Closed);
            }
        }

        /// <summary>
        /// The dialog decides whether another login is needed and which message to show;
        /// showMessageBox then leads back to ShowLoginUI once the banner closes.
        /// </summary>
        private void loginDialog_MessageBoxChange(object sender, EventArgs e)
        {
            _bIsNeedLogin = (sender as Login)._bIsNeedResetLogin;

            showMessageBox((sender as Login).strValue);
        }

        /// <summary>
        /// Shows the text in the banner and starts the ten-second timer, whose tick hides the
        /// banner and calls ShowLoginUI.
        /// </summary>
        private void showMessageBox(string strValue)
        {
            _TimerShowMessage.Start();
            StackMessageBox.Visibility = Visibility.Visible;
            MessageBoxEx.Text = strValue;
        }

        /// <summary>
        /// Sends the credentials as escaped query parameters in an asynchronous GET, with null
        /// values becoming empty strings; the reply is handled in loginClient_OpenReadCompleted.
        /// The parameters shadow the fields of the same name.
        /// </summary>
        public void Connect(string strUserName, string strUserPassword)
        {

            // EscapeDataString percent-encodes characters such as '&' and '=' so they cannot split
            // the query; for example, a&b becomes a%26b.
            string User = Uri.EscapeDataString(strUserName ?? "");
            string Pass = Uri.EscapeDataString(strUserPassword ?? "");

            string paststr = "?username=" + User + "&password=" + Pass;

            // Create a request for the URL. 		
            string openread = "http://www.photo-gallery.example/social-galleries/index.php/login2/" + paststr;
            WebClient openReadClient = new WebClient();
            openReadClient.OpenReadCompleted += new OpenReadCompletedEventHandler(loginClient_OpenReadCompleted);
            openReadClient.OpenReadAsync(new Uri(openread, UriKind.Absolute));
        }

        /// <summary>
        /// Only the exact reply text "success" continues to saveJpeg. Any other reply marks a login
        /// as needed. Before the sign-up link has been opened, a tip message is shown, and its
        /// timer later calls ShowLoginUI; after that, the login dialog opens directly. A network
        /// error shows a connection-failed message instead.
        /// </summary>
        private void loginClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                StreamReader reader = new StreamReader(e.Result);

                string loginMessagestr = reader.ReadToEnd();
                reader.Close();

                if (loginMessagestr == "success")
                {
                    saveJpeg();
                }
                else
                {
                    _bIsNeedLogin = true;

                    if (_bIsConnectHttp)
                    {
                        string message = (System.Windows.Application.Current as App)._ResourcesStrins.strLoginTips;
                        showMessageBox(message);
                    }
                    else
                    {
                         ShowLoginUI();
                    }
                         
                }
            }
            else
            {
                showMessageBox((System.Windows.Application.Current as App)._ResourcesStrins.strConnectFailed);
            }

        }

        /// <summary>
        /// Records whether another login is needed: a confirmed dialog clears the need, and any
        /// other close sets it.
        /// </summary>
        private void loginDialog_Closed(object sender, EventArgs args)
        {
            if ((sender as Login).DialogResult == true)
            {
                _bIsNeedLogin = false;
            }
            else
            {
                _bIsNeedLogin = true;
            }
        }

        /// <summary>
        /// Reads stored credentials from Data.txt in isolated storage, which is created empty if
        /// absent; each return path ends in one call to Connect. The expected text is a 9-character
        /// prefix, the user name and ';', then another 9-character prefix, the password and ';'. If
        /// the text is 9 characters or shorter, or a ';' is missing, Connect runs with the current
        /// field values. When only the second ';' is missing, those values already include the
        /// newly parsed user name.
        /// </summary>
        private void Loading()
        {
            using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
            {

                IsolatedStorageFileStream isfs = new IsolatedStorageFileStream("Data.txt", System.IO.FileMode.OpenOrCreate, storeFile);

                StreamReader reader = new StreamReader(isfs);
                string message = reader.ReadToEnd();

                if (message.Length <= 9)
                {
                    Connect(strUserName,  strPassword);
                    isfs.Dispose();
                    isfs.Close();
                    storeFile.Dispose();
                    
                    return;
                }
                int indexlocation = message.IndexOf(';');
                if (indexlocation == -1)
                {
                    Connect(strUserName,  strPassword);
                    isfs.Dispose();
                    isfs.Close();
                    storeFile.Dispose();
                    return;
                }
                // Example: after nine prefix characters, the text user1; yields the user name
                // user1, taken from index 9 up to the first ';'. The first ';' must be at index 9
                // or later for this Substring.
                strUserName = message.Substring(9, indexlocation - 9);
                string strRest = message.Substring(indexlocation + 1);
                int indexlocationtwo = strRest.IndexOf(';');
                if (indexlocationtwo == -1)
                {
                    Connect(strUserName,  strPassword);
                    isfs.Dispose();
                    isfs.Close();
                   
                    storeFile.Dispose();
                    return;
                }

                // The same rule applies to the remainder after the first ';': the password starts
                // 9 characters in and ends before the next ';'.
                strPassword = strRest.Substring(9, indexlocationtwo - 9);
                // Disposing the stream also ends the reader's use of it before Connect runs.
                isfs.Dispose();
                isfs.Close();

                storeFile.Dispose();
            }
            // Reached only after both fields have parsed, so the credentials just read are sent.
            Connect(strUserName, strPassword);
    }

        /// <summary>
        /// Runs after a successful login. It returns while the editor is disabled or no image is
        /// loaded; otherwise it opens the save options window with the full-size image's aspect
        /// ratio, so 1600x1200 gives 1.333. The window's Closed handler, functionDialog_Closed,
        /// does the saving.
        /// </summary>
        private void saveJpeg()
        {
            if (_IsFindTitle == false)
            {
                return;
            }
            if (_wtOriginalTempBitmap == null)
            {
                return;
            }
     
            SetListboxLostFocus();
            
            var scale = (double)_wtOriginalTempBitmap.PixelWidth / _wtOriginalTempBitmap.PixelHeight;

            FunctionSetWindow functionDialog = new FunctionSetWindow(scale);
            functionDialog.Show();
            functionDialog.Closed += new EventHandler(functionDialog_Closed);
        }
    }
}
