/*
 * Turns a drop of sonar files on the window into split, master or time-shifted copies. FileDrop
 * reads the checkbox, radio and text box state into a SplitInstructions through
 * CreateSplitInstructions. HandleFileDrop then walks the dropped paths and sends each one, by
 * extension and chosen mode, to one of three worker objects made once in the constructor. The
 * getFileName helpers build the output paths and create the target folders beside each source
 * file. The other handlers only switch panel visibility or open the log and manual with the shell.
 * All work runs synchronously on the UI thread, so the window does not respond until every file is
 * done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using KMALLWCDSPLIT;
using KMALLWCDSPLITGUI.Properties;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace KMALLWCDSPLITGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Logger named after the MainWindow type; the log4net configuration decides where its
        /// lines go, and openLog_Click reads that location back.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int chunksize = 104857600;

        /// <summary>
        /// Does the depth mode, multi frequency and datagram splits of .kmall and .kmwcd input; one
        /// instance serves every drop.
        /// </summary>
        private KMALLSplitter splitter;
        /// <summary>
        /// Used only for .all files, which receive no SplitInstructions.
        /// </summary>
        private ALLSplitter legacysplitter;
        /// <summary>
        /// Writes time-shifted copies when the Time sync mode is chosen.
        /// </summary>
        private KMALLModifier modifier;
        public MainWindow()
        {
            log.Info("Starting KMALL splitter v.0.9");
            // InitializeComponent can already raise DatagramSplit_Checked, because that checkbox
            // starts checked in XAML; the null checks in the visibility handlers cover fields not
            // yet assigned at that moment.
            InitializeComponent();
            splitter = new KMALLSplitter();
            legacysplitter = new ALLSplitter();
            modifier = new KMALLModifier();
        }

        /// <summary>
        /// Wired to the window, the grid, the panel and both labels, so a single drop bubbles
        /// through several of these handlers; setting e.Handled to true stops the outer ones, so
        /// each drop is processed once.
        /// </summary>
        private void FileDrop(object sender, DragEventArgs e)
        {
            // Drag data that holds no file list, such as plain text, skips processing but is still
            // marked handled below.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Runs before any file is opened, so a text box that holds a non-integer throws
                // here and no file is touched.
                SplitInstructions instructions = CreateSplitInstructions();
                // Note that you can have more than one file.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                log.Info("Starting processing of " + files.Length + " files");
                Feedback.Content = "Starting processing of " + files.Length + " files";
                HandleFileDrop(files, instructions);
                e.Handled = true;
                if (!Equals(Feedback.Content, "Split failed, check log"))
                {
                    Feedback.Content = "Finished processing  - created split folders";
                }
            }
            e.Handled = true;
            log.Info("Filedrop handled");
        }
        /// <summary>
        /// Each path is sent on by its extension. For kmall input the mode flags are tested in this
        /// order: depth mode, multi frequency, time sync, then the datagram split as the fallback.
        /// The mode radios share one group, so at most one of the three flags is true, and choosing
        /// Datagram leaves all three false.
        /// </summary>
        private void HandleFileDrop(string[] files, SplitInstructions instructions)
        {
            foreach (string f in files)
            {
                // The extension comparison is exact and case-sensitive, so a file ending in
                // '.KMALL' matches neither branch and is passed over with no log entry.
                if (Path.GetExtension(f).Equals(".kmall") || Path.GetExtension(f).Equals(".kmwcd"))
                {
                    log.Info("handling file " + f);
                    // This try catches failures the inner ones do not cover, such as a stream that
                    // cannot be opened or an error from ModifyTime. It lets the loop go on to the
                    // next file.
                    Dictionary<int, Stream> keyedStreams = new Dictionary<int, Stream>();
                    try
                    {
                        if (instructions.DepthmodeSplit)
                        {
                            // Keys 100 to 107 go to DepthmodeSplit, each with one output per
                            // label. For input a.kmall in folder S, key 101 writes
                            // S/Shallow/a_ShallowDepthMode.kmall. All eight files are created up
                            // front, whether or not that mode occurs in the recording.
                            Dictionary<int, Stream> depthStreams = keyedStreams;
                            depthStreams.Add(100, new FileStream(getFileName(f, "Very Shallow", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(101, new FileStream(getFileName(f, "Shallow", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(102, new FileStream(getFileName(f, "Medium", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(103, new FileStream(getFileName(f, "Deep", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(104, new FileStream(getFileName(f, "Deeper", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(105, new FileStream(getFileName(f, "Very deep", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(106, new FileStream(getFileName(f, "Extra deep", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));
                            depthStreams.Add(107, new FileStream(getFileName(f, "Extreme deep", "DepthMode"), FileMode.Create, FileAccess.ReadWrite));

                            using (FileStream stream = new FileStream(f, FileMode.Open, FileAccess.Read))
                            {
                                // The split stream gets the path S/split/a_split.kmall. No master
                                // file is written in this mode.
                                using (FileStream outStream = new FileStream(getFileName(f, true), FileMode.Create, FileAccess.ReadWrite))
                                {
                                    try
                                    {
                                        // Splitter failures are logged and shown in Feedback here,
                                        // inside the using blocks, so the input and split output
                                        // still get closed.
                                        splitter.DepthmodeSplit(stream, depthStreams, outStream, instructions);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error(ex.Message, ex);
                                        Feedback.Content = "Split failed, check log";
                                    }

                                }
                            }
                        }
                        else if (instructions.MultiFrequencySplit)
                        {
                            Dictionary<int, Stream> multiFrequencyStreams = keyedStreams;
                            // Keys run 200, 210 and on up to 400, which makes 21 entries; 600 and
                            // 700 follow, for 23 outputs in all. Key 250 writes
                            // S/250/a_250khz.kmall.
                            for (int f_idx = 200; f_idx <= 400; f_idx += 10)
                            {
                                multiFrequencyStreams.Add(f_idx, new FileStream(getFileName(f, f_idx.ToString(), "khz"), FileMode.Create, FileAccess.ReadWrite))
;                            }
                            multiFrequencyStreams.Add(600, new FileStream(getFileName(f, "600", "khz"), FileMode.Create, FileAccess.ReadWrite))
;                            multiFrequencyStreams.Add(700, new FileStream(getFileName(f, "700", "khz"), FileMode.Create, FileAccess.ReadWrite))
;
                            using (FileStream stream = new FileStream(f, FileMode.Open, FileAccess.Read))
                            {
                                using (FileStream outStream = new FileStream(getFileName(f, true), FileMode.Create, FileAccess.ReadWrite))
                                {
                                    try
                                    {
                                        // Same contract as the depth mode branch: the outputs
                                        // keyed by value, plus one split stream.
                                        splitter.MultiFrequencySplit(stream, multiFrequencyStreams, outStream, instructions);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error(ex.Message, ex);
                                        Feedback.Content = "Split failed, check log";

                                    }
                                }
                            }
                        }
                        else if (instructions.Timechange)
                        {
                            // Only a master-path output is written, S/master/a_master.kmall.
                            // ModifyTime has no inner try, so its errors reach the outer catch.
                            using (FileStream stream = new FileStream(f, FileMode.Open, FileAccess.Read))
                            {
                                using (FileStream outStream = new FileStream(getFileName(f, false), FileMode.Create, FileAccess.ReadWrite))
                                {
                                    modifier.ModifyTime(stream, outStream, instructions);

                                }
                            }
                        }
                        else
                        {
                            // Datagram mode writes two files from one read of the input: the
                            // master path and the split path. SplitStream receives both outputs
                            // together with the instructions.
                            using (FileStream stream = new FileStream(f, FileMode.Open, FileAccess.Read))
                            {
                                using (FileStream outStream = new FileStream(getFileName(f, false), FileMode.Create, FileAccess.ReadWrite))
                                {
                                    using (FileStream splitStream = new FileStream(getFileName(f, true), FileMode.Create, FileAccess.ReadWrite))
                                    {
                                        try
                                        {
                                            splitter.SplitStream(stream, outStream, splitStream, instructions);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.Error(ex.Message, ex);
                                            Feedback.Content = "Split failed, check log";
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Feedback.Content = "Split failed, check log";
                        log.Error(ex.Message, ex);
                        Console.Error.WriteLine(ex.Message, ex);
                    }
                    finally
                    {
                        // The depth mode and multi frequency splits close their keyed streams when
                        // they end; this also closes them when the split or an open fails first.
                        foreach (Stream s in keyedStreams.Values) s.Dispose();
                    }
                }
                else if (Path.GetExtension(f).Equals(".all"))
                {
                    // .all files ignore every checkbox, ping bound and mode. Their output goes to
                    // S/master/a_master.all and S/split/a_split.all.
                    // A file that can't be opened is logged and shown like a failed split,
                    // and the loop goes on to the next file.
                    try
                    {
                        using (FileStream stream = new FileStream(f, FileMode.Open, FileAccess.Read))
                        {
                            using (FileStream outStream = new FileStream(getAllFileName(f, false), FileMode.Create, FileAccess.ReadWrite))
                            {
                                using (FileStream splitStream = new FileStream(getAllFileName(f, true), FileMode.Create, FileAccess.ReadWrite))
                                {
                                
                                    try
                                    {
                                   
                                        legacysplitter.SplitStream(stream, outStream, splitStream); 
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error(ex.Message, ex);
                                        Feedback.Content = "Split failed, check log";
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Feedback.Content = "Split failed, check log";
                        log.Error(ex.Message, ex);
                        Console.Error.WriteLine(ex.Message, ex);
                    }
                }
            }
            
        }
        /// <summary>
        /// Picks the master or split folder beside the source and creates it if absent;
        /// CreateDirectory does nothing when the folder exists. The result always has a .kmall
        /// extension, so a.kmwcd yields a_master.kmall or a_split.kmall.
        /// </summary>
        private string getFileName(string fileName, bool split)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!split)
            {
                Directory.CreateDirectory(Path.Combine(directory, "master"));
                return Path.Combine(directory, "master") + "//" + Path.GetFileNameWithoutExtension(fileName) + "_master.kmall";
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(directory, "split"));
                return Path.Combine(directory, "split") + "//" + Path.GetFileNameWithoutExtension(fileName) + "_split.kmall";
            }
        }
        /// <summary>
        /// Same layout as getFileName(string, bool), but keeps the .all extension for legacy
        /// output.
        /// </summary>
        private string getAllFileName(string fileName, bool split)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!split)
            {
                Directory.CreateDirectory(Path.Combine(directory, "master"));
                return Path.Combine(directory, "master") + "//" + Path.GetFileNameWithoutExtension(fileName) + "_master.all";
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(directory, "split"));
                return Path.Combine(directory, "split") + "//" + Path.GetFileNameWithoutExtension(fileName) + "_split.all";
            }
        }
        /// <summary>
        /// splitText serves both as the folder name and as part of the file name, with postfix
        /// appended directly after it. For example, ('a.kmall', '300', 'khz') gives
        /// S/300/a_300khz.kmall.
        /// </summary>
        private string getFileName(string fileName, string splitText, string postfix)
        {
            string directory = Path.GetDirectoryName(fileName);
            Directory.CreateDirectory(Path.Combine(directory, splitText));
            return Path.Combine(directory, splitText) + "//" + Path.GetFileNameWithoutExtension(fileName) + "_" + splitText + postfix + ".kmall";
        }
        /// <summary>
        /// Runs on PreviewTextInput, so setting Handled rejects the typed characters before they
        /// reach the box. The character class admits only digits, '-' and '?': a typed '5' passes,
        /// while 'a' is dropped.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^-?0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Reads every control once per drop, and the flags map one to one onto SplitInstructions.
        /// MillisecondToMove is parsed even when Time sync is not selected; left empty it gives 0.
        /// Convert.ToInt32 throws FormatException when a box holds text such as '-' alone.
        /// </summary>
        private SplitInstructions CreateSplitInstructions()
        {
            SplitInstructions instructions = new SplitInstructions()
            {
                MRZ = this.MRZ.IsChecked.Value,
                MWC = this.MWC.IsChecked.Value,
                CHE = this.CHE.IsChecked.Value,
                CPO = this.CPO.IsChecked.Value,
                IIP = this.IIP.IsChecked.Value,
                IOP = this.IOP.IsChecked.Value,
                SCL = this.SCL.IsChecked.Value,
                SKM = this.SKM.IsChecked.Value,
                SPO = this.SPO.IsChecked.Value,
                SVP = this.SVP.IsChecked.Value,
                SVT = this.SVT.IsChecked.Value,
                FCF = this.FCF.IsChecked.Value,
                MultiFrequencySplit = this.MultiFrequency.IsChecked.Value,
                DepthmodeSplit = this.DepthMode.IsChecked.Value,
                Timechange = this.TimeSync.IsChecked.Value,
                TimeToMove = string.IsNullOrEmpty(MillisecondToMove.Text) ? 0 : Convert.ToInt32(MillisecondToMove.Text)
            };
            // A blank box leaves the bound at 0, which SplitOnPingCount reads as no limit; '150'
            // sets the bound to 150.
            if(!string.IsNullOrEmpty(PingCountFrom.Text))
            {
                instructions.PingCountFrom = Convert.ToInt32(PingCountFrom.Text);
            }
            if(!string.IsNullOrEmpty(PingCountTo.Text))
            {
                instructions.PingCountTo = Convert.ToInt32(PingCountTo.Text);
            }
            return instructions;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for one property name; a null name tells WPF bindings that all
        /// properties changed. The null check skips raising when there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void openLog_Click(object sender, RoutedEventArgs e)
        {
            // Takes the file path of the first FileAppender on the root logger. When there is
            // none, result holds no path and nothing is opened.
            var appender = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders.OfType<log4net.Appender.FileAppender>().FirstOrDefault();
            string result = appender != null ? appender.File : string.Empty;
            // Only logs the first appender attached directly to this class's logger, at Debug
            // level; it plays no part in choosing which file to open.
            log4net.Appender.IAppender[] apps = ((log4net.Repository.Hierarchy.Logger)log.Logger).Appenders.ToArray();
            IAppender fileapp = apps.FirstOrDefault();
            log.Debug(fileapp);
            if (File.Exists(result))
            {
                // Process.Start with a document path opens it in the application the shell
                // associates with its extension.
                System.Diagnostics.Process.Start(result);
            }
        }

        private void openManual_Click(object sender, RoutedEventArgs e)
        {
            // A relative path, resolved against the process's current directory rather than
            // against the executable's folder.
            string fileName = "Readme.txt";
            if (File.Exists(fileName))
            {
                System.Diagnostics.Process.Start(fileName);
            }
        }

        /// <summary>
        /// Hides the millisecond box when the user leaves Time sync; the null check covers events
        /// raised before InitializeComponent has assigned the panel.
        /// </summary>
        private void MultiFrequency_Checked(object sender, RoutedEventArgs e)
        {
            if (TimesyncPanel != null)
                TimesyncPanel.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Shared by Checked and Unchecked. It only changes the visibility of the datagram list and
        /// the ping range panel; their controls keep their values.
        /// </summary>
        private void DatagramSplit_Checked(object sender, RoutedEventArgs e)
        {

            // DatagramPanel is declared after this checkbox in XAML. The checkbox's IsChecked=True
            // raises Checked during InitializeComponent, before this field is set, so the null
            // check is needed.
            if (DatagramPanel != null)
            {
                 if (!DatagramSplit.IsChecked.Value)
                {
                    
                    DatagramPanel.Visibility = System.Windows.Visibility.Hidden;
                    PingnumberPanel.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    DatagramPanel.Visibility = System.Windows.Visibility.Visible;
                    PingnumberPanel.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        private void DepthMode_Checked(object sender, RoutedEventArgs e)
        {
            if(TimesyncPanel != null)
                TimesyncPanel.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Shows the millisecond box; only the multi frequency and depth mode handlers hide it
        /// again.
        /// </summary>
        private void TimeSync_Checked(object sender, RoutedEventArgs e)
        {
            if(TimesyncPanel != null && DatagramPanel != null)
                TimesyncPanel.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
