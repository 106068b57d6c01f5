using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using System.IO;
using System.Management;

namespace SimpleSlideShow
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        private Timer timer;
        List<string> ImageList;
        private WqlEventQuery query;
        private ManagementEventWatcher watch;


        // variables used for display control
        static int idx;
        static bool useTop;

        public Window1()
        {
            InitializeComponent();


            // Watch for USB drive added
            query = new WqlEventQuery("SELECT * FROM __InstanceOperationEvent WITHIN 10 "
            + "WHERE TargetInstance ISA \"Win32_DiskDrive\"");

            // WITHIN 10 makes WMI poll for disk changes every 10 seconds, so an insert can take up
            // to that long to be noticed.
            watch = new ManagementEventWatcher(query);
            watch.EventArrived += new EventArrivedEventHandler(watch_EventArrived);
            watch.Start();

        }

        // throw away all images
        // Create new imageList with valid images
        void watch_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // This handler runs on a WMI thread, not the UI thread, so LoadImages and every
            // control update it reaches must go through the Dispatcher helpers.
            ManagementBaseObject mo = e.NewEvent;
            ManagementBaseObject o = mo["TargetInstance"] as ManagementBaseObject;

            // The query also delivers __InstanceModificationEvent, which matches neither case and
            // is ignored.
            switch (mo.ClassPath.ClassName)
            {
                case "__InstanceCreationEvent": // Disk added
                    if (o["InterfaceType"].ToString() == "USB")  // Only look at USB Drives
                    { LoadImages(true); }
                    break;
                case "__InstanceDeletionEvent":  // Disk removed
                    if (o["InterfaceType"].ToString() == "USB")  // Only look at USB Drives
                    { SetLoadingTextVisibility(Visibility.Collapsed); }
                    break;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Stops WMI delivering events to a window that is closing.
            watch.Stop();
            base.OnClosing(e);
        }

        // Update the Loading Text control
        private delegate void SetLoadingTextVisibilityDelegate(Visibility v);
        private void SetLoadingTextVisibility(Visibility v)
        {
            // Double-check that we are on the UI thread
            if (this.Dispatcher.Thread == Thread.CurrentThread)
            {

                LoadingText.Visibility = v;
            }
            else
            {
                // Invoke blocks the calling thread until the UI thread has applied the change, so
                // the loading text is visible before copying starts.
                this.Dispatcher.Invoke(new SetLoadingTextVisibilityDelegate(SetLoadingTextVisibility), v);
            }

        }

        // Update the Images to the new visibility
        private delegate void SetImagesVisibilityDelegate(Visibility v);
        private void SetImagesVisibility(Visibility v)
        {
            // Double-check that we are on the UI thread
            if (this.Dispatcher.Thread == Thread.CurrentThread)
            {

                MyImage1.Visibility = v;
                MyImage2.Visibility = v;
            }
            else
            {
                this.Dispatcher.Invoke(new SetImagesVisibilityDelegate(SetImagesVisibility), v);
            }

        }

        // Recreate the image list, deleting all images if we just had a flashdrive inserted
        private void LoadImages(bool driveInserted)
        {
            //  Display Loading Text
            SetLoadingTextVisibility(Visibility.Visible);

            //  Change Timer so we don't display another image
            timer.Change(Timeout.Infinite, 10000);

            ImageList = new List<string>();

            //  Setup a temp directory for removable images
            string TempDir = System.IO.Path.GetTempPath() + @"SimpleSlideShow\";
            DirectoryInfo di = new DirectoryInfo(TempDir);
            if (driveInserted)
            {
                // Clear out directory if it already exists
                if (di.Exists)
                {
                    // Files that cannot be deleted are skipped silently so one locked file does
                    // not stop the reload.
                    FileInfo[] files = di.GetFiles();
                    foreach (FileInfo fi in files)
                    {
                        try
                        { fi.Delete(); }
                        catch (Exception e) { }
                    }
                }
                di.Create();

                // Find any USB drives
                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive "
                        + "WHERE InterfaceType = \"USB\"");

                foreach (ManagementObject wmi_HD in searcher.Get())
                {
                    // find any partitions on the disk
                    foreach (ManagementObject partition in wmi_HD.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject logical in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            // We found a USB drive

                            DirectoryInfo directory = new DirectoryInfo(logical["Name"].ToString());
                            // Only .jpg files in the drive's root are considered; subfolders are
                            // not searched.
                            FileInfo[] files = directory.GetFiles("*.jpg", SearchOption.TopDirectoryOnly);

                            foreach (FileInfo file in files)
                            {
                                // Files are checked before copying so the slideshow never gets a
                                // file WPF cannot decode.
                                if (IsValidImage(file.FullName))
                                {
                                    // Copy it quickly, to avoid hanging the app
                                    File.Copy(file.FullName, TempDir + file.Name, true);

                                    ImageList.Add(TempDir + file.Name);
                                }
                            }


                        }
                    }
                }
            }
            else if (di.Exists)
            {
                // Without a new drive (at startup), the images already copied in an earlier run
                // are reused from the temp folder.
                FileInfo[] files = di.GetFiles("*.jpg");
                foreach (FileInfo file in files)
                {
                    ImageList.Add(file.FullName);
                }
            }

            //  Hide Loading Text
            SetLoadingTextVisibility(Visibility.Collapsed);


            // Due time 0 shows the first image immediately, then one every 10000 ms.
            if (ImageList.Count > 0)
            {
                // Show Images
                SetImagesVisibility(Visibility.Visible);

                // Get slideshow started
                timer.Change(0, 10000);
            }
            else
            {
                // Hide Images
                SetImagesVisibility(Visibility.Collapsed);
            }


        }

        private bool IsValidImage(string filename)
        {
            // Any exception from the constructor (unsupported, corrupt or unreadable file) marks
            // the file as invalid.
            try
            { new BitmapImage(new Uri(filename)); }
            catch (Exception e)
            { return false; }

            return true;
        }

        /// <summary>
        /// The timer starts paused (due time Infinite) and LoadImages starts it only once the list
        /// has at least one image; with an empty list onTimer has nothing to show.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // TimerCallback calls every X seconds
            timer = new Timer(new TimerCallback(onTimer), null, Timeout.Infinite, 10000);
            ImageList = new List<string>();
            LoadImages(false);
        }

        /// <summary>
        /// Timer callbacks run on a thread-pool thread and the list can be swapped by LoadImages in
        /// between, hence the bounds reset before indexing.
        /// </summary>
        private void onTimer(Object state)
        {
            // The list may have been replaced by a shorter one, or by an empty one still being filled
            List<string> list = ImageList;
            if (list.Count == 0)
            {
                return;
            }
            if (idx >= list.Count)
            {
                idx = 0;
            }
            // Example with 3 images and idx 2: image 2 is shown and idx wraps to 0, so the next
            // tick shows image 0.
            string s = list[idx];
            // Increment index for next time
            idx++;
            if (idx == list.Count)
            {
                idx = 0;
            }

            DisplayImage(s);
        }

        private delegate void DisplayImageDelegate(string imageName);
        // display a given filename
        private void DisplayImage(string imageName)
        {
            // Double-check that we are on the UI thread
            if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                Stream imageStreamSource = new FileStream(imageName, FileMode.Open, FileAccess.Read);
                bmp.StreamSource = imageStreamSource;
                // OnLoad decodes the whole file during EndInit, which is what allows the stream to
                // be closed right after without leaving the temp file locked or the image blank.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();

                // Done with the file.  Close it.
                imageStreamSource.Close();

                // white background effect
                if (useTop)
                {
                    MyImage1.Source = bmp;
                    // Keeps the lower image fully opaque so a smaller top image shows the previous
                    // picture around it rather than the background.
                    MyImage2.Opacity = 1;  // reset visibility in the case that we are switching due to smaller image
                    useTop = false;
                    // MyImage1 is declared after MyImage2 in the grid, so it draws on top; this
                    // branch fades the new picture in over MyImage2 across 2 seconds.
                    DoubleAnimation daIn = new DoubleAnimation(0.0, 1, new Duration(new TimeSpan(0, 0, 2)));
                    MyImage1.BeginAnimation(UIElement.OpacityProperty, daIn);
                }
                else
                {
                    MyImage2.Source = bmp;
                    MyImage2.Opacity = 1;
                    useTop = true;
                    // Here the new picture sits in MyImage2 underneath, and fading MyImage1 out
                    // from 1 to 0 reveals it.
                    DoubleAnimation daOut = new DoubleAnimation(1.0, 0, new Duration(new TimeSpan(0, 0, 2)));
                    MyImage1.BeginAnimation(UIElement.OpacityProperty, daOut);
                }
            }
            else
            {
                // Call self, running on dispatcher thread
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new DisplayImageDelegate(DisplayImage), imageName);
            }





        }
    }
}
