/*
 * Code-behind for a WPF user control that lists the library's books and lets the user import,
 * delete, export, edit, drag and sync them. Its local Books collection is filled once from
 * ViewModel.Instance.Books by Initialize and then kept in step through that collection's
 * CollectionChanged event. Import, delete and upgrade therefore change the ViewModel rather than
 * Books itself. Each long operation shows a progress overlay in the main window's
 * MessageBoxContainer and runs on a BackgroundWorker. When a step must change the ViewModel, the
 * worker hands the book to the UI thread through ReportProgress or the Dispatcher and blocks on an
 * AutoResetEvent until that change is done.
 */
namespace TaldaVia.Manager.View
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using TaldaVia.Manager.Client;
    using TaldaVia.Manager.Controls;
    using TaldaVia.Manager.Upgrade;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;
    using TaldaVia.Service;
    using Microsoft.Win32;
    using System.Threading;
    using System.Windows.Threading;
    using System.Collections.Specialized;
    using System.IO;
    using TaldaVia.Manager.Client.ClientOperationService;
    using System.Windows.Automation.Peers;

    public partial class BooksView : UserControl
    {
        /// <summary>
        /// Set by Initialize so the initial copy and the event subscription happen only once per
        /// control.
        /// </summary>
        private bool isInitialized;

        public BooksView()
        {
            InitializeComponent();
            // Stays empty until Initialize copies the ViewModel's books into it and makes it
            // BooksBox's DataContext.
            Books = new ObservableCollection<Book>();
        }

        /// <summary>
        /// Imports the files picked in a multi-select dialog. A file is skipped if some library
        /// book's OriginalHash equals the file's hash. Otherwise, if a book with the same name
        /// (ignoring case) exists, the file is re-parsed under that book's Guid and passed to
        /// UpdateBook on the worker thread. Failing both, it is parsed under a new Guid and the UI
        /// thread adds it.
        /// </summary>
        private void AddBook()
        {
            var dialog = new System.Windows.Forms.OpenFileDialog()
            {
                DefaultExt = "*.txt",
                Filter = "全部支持的格式(*.txt;*.umd;*.epub)|*.txt;*.umd;*.epub|文本文件(*.txt)|*.txt|UMD文件(*.umd)|*.umd|EPUB文件(*.epub)|*.epub",
                Multiselect = true
            };
            dialog.ShowDialog();
            // With no file chosen FileNames is empty, and nothing is shown or started.
            if (dialog.FileNames != null && dialog.FileNames.Length > 0)
            {
                var window = Application.Current.MainWindow as MainWindow;
                window.MessageBoxContainer.Visibility = System.Windows.Visibility.Visible;
                var splash = new SplashMask()
                {
                    Title = { Content = "正在导入：" }
                };
                window.MessageBoxContainer.Children.Add(splash);
                int addedCount = 0;
                int breakCount = 0;
                int updateCount = 0;
                var autoEvent = new AutoResetEvent(false);
                // ReportProgress carries two kinds of user state here: a string names the file
                // being processed, and a Book is a new book to add.
                var worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };
                worker.DoWork += (s, args) =>
                {
                    int count = 0;
                    foreach (var file in dialog.FileNames)
                    {
                        var worker2 = s as BackgroundWorker;
                        var name = Path.GetFileNameWithoutExtension(file);
                        // Reported before the file is examined, with a 1-based position that
                        // ProgressChanged uses for both the "n/total" text and the bar.
                        worker2.ReportProgress(count + 1, name);
                        // HashFile sits inside the predicate, so the file is hashed again for each
                        // library book compared until a match is found.
                        var item = ViewModel.Instance.Books.FirstOrDefault(o => o.OriginalHash == HashHelper.HashFile(file));
                        if (item == null)
                        {
                            item = ViewModel.Instance.Books.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                            if (item == null)
                            {
                                worker2.ReportProgress(count + 1, BookParser.Parse(file, Guid.NewGuid()));
                                // Blocks until ProgressChanged has added the book on the UI
                                // thread, so the next file's hash and name lookups already see it;
                                // two files with the same name in one batch thus lead to an add
                                // and then an update.
                                autoEvent.WaitOne();
                            }
                            else
                            {
                                ViewModel.Instance.UpdateBook(BookParser.Parse(file, item.Guid), item);
                                updateCount++;
                            }
                        }
                        else
                        {
                            breakCount++;
                        }
                        count++;
                    }
                };
                worker.ProgressChanged += (s, args) =>
                {
                    if (args.UserState is Book)
                    {
                        // Adding on the UI thread keeps the ViewModel change on the thread that
                        // owns the controls; Set then releases the waiting worker.
                        ViewModel.Instance.AddBook(args.UserState as Book);
                        addedCount++;
                        autoEvent.Set();
                    }
                    else
                    {
                        splash.SubTitle.Content = args.UserState.ToString();
                        splash.Progress.Content = string.Format("{0}/{1}", args.ProgressPercentage, dialog.FileNames.Length);
                        // The bar shows the files finished before the current one: with 4 files,
                        // the third report gives "3/4" and 100 * 2 / 4 = 50.
                        splash.ProgressBar.Value = 100 * (args.ProgressPercentage - 1) / dialog.FileNames.Length;
                    }
                };
                // RunWorkerCompleted is raised whether DoWork finished or threw, so the overlay is
                // removed in either case.
                worker.RunWorkerCompleted += (s, args) =>
                {
                    window.MessageBoxContainer.Visibility = System.Windows.Visibility.Hidden;
                    window.MessageBoxContainer.Children.Clear();
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Removes the selected books after confirmation. Each book is first removed from the
        /// ViewModel on the UI thread, then its folder under Globals.GetBookFolder is deleted
        /// recursively on the worker thread.
        /// </summary>
        private void DeleteBook()
        {
            if (MessageBox.Show("您确定要删除这些图书吗？", "书中圣", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                return;
            }
            var window = Application.Current.MainWindow as MainWindow;
            window.MessageBoxContainer.Visibility = System.Windows.Visibility.Visible;
            var splash = new SplashMask()
            {
                Title = { Content = "正在删除：" }
            };
            window.MessageBoxContainer.Children.Add(splash);
            // Copied up front so the worker walks a fixed list that does not depend on the
            // selection while books are being removed.
            var deletes = new List<Book>();
            foreach (var book in BooksBox.SelectedItems)
            {
                deletes.Add(book as Book);
            }
            int deleteCount = 0;
            var autoEvent = new AutoResetEvent(false);
            {
                var worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };
                worker.DoWork += (s, args) =>
                {
                    var worker2 = s as BackgroundWorker;
                    foreach (var book in deletes)
                    {
                        worker2.ReportProgress(deleteCount + 1, book);
                        // Waits until ProgressChanged has removed the book from the ViewModel, so
                        // the folder is deleted only after the model no longer holds the book.
                        autoEvent.WaitOne();
                        try
                        {
                            // Errors such as a missing or locked folder are swallowed; the book is
                            // already gone from the model and the loop goes on.
                            Directory.Delete(Globals.GetBookFolder(book.Guid), true);
                        }
                        catch
                        {
                        }
                        deleteCount++;
                    }
                };
                worker.ProgressChanged += (s, args) =>
                {
                    var book = args.UserState as Book;
                    ViewModel.Instance.DeleteBook(book);
                    splash.SubTitle.Content = book.ToString();
                    splash.Progress.Content = string.Format("{0}/{1}", args.ProgressPercentage, deletes.Count);
                    // For the first of 3 books the text is "1/3" and the bar is 100 * 0 / 3 = 0.
                    splash.ProgressBar.Value = 100 * (args.ProgressPercentage - 1) / deletes.Count;
                    autoEvent.Set();
                };
                worker.RunWorkerCompleted += (s, args) =>
                {
                    window.MessageBoxContainer.Visibility = System.Windows.Visibility.Hidden;
                    window.MessageBoxContainer.Children.Clear();
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Exports each selected book into the export folder as "&lt;name&gt;.spore.jpg". The file
        /// is a JPEG made from an embedded template image with the book name drawn on it. It is
        /// then opened again and handed, together with the book's files, to SporeDisc.FileWriter.
        /// </summary>
        private void ExportBook()
        {
            var window = Application.Current.MainWindow as MainWindow;
            window.MessageBoxContainer.Visibility = System.Windows.Visibility.Visible;
            var splash = new SplashMask()
            {
                Title = { Content = "正在导出：" }
            };
            window.MessageBoxContainer.Children.Add(splash);
            var path = PrepareExportFolder();
            var exports = new List<Book>();
            foreach (var book in BooksBox.SelectedItems)
            {
                exports.Add(book as Book);
            }
            int exportCount = 0;
            var failures = new List<string>();
            {
                var worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };
                worker.DoWork += (s, args) =>
                {
                    var worker2 = s as BackgroundWorker;
                    foreach (var book in exports)
                    {
                        // Pre-increment makes the reported position 1-based, which matches the "-
                        // 1" in ProgressChanged's bar formula.
                        worker2.ReportProgress(++exportCount, book.Name);

                        // A book that fails is remembered for the completion message, and the
                        // remaining books are still exported.
                        try
                        {
                            // Characters invalid in file names are filtered from the book name.
                            // Two books whose filtered names match export to the same file, and
                            // the later one replaces the earlier.
                            var destination = Path.Combine(path, string.Format("{0}.spore.jpg", FileHelper.FilterInvalidCharFromFileName(book.Name)));
                            // Each book gets a fresh Bitmap from the resource stream, so the name
                            // drawn for one book does not carry over to the next.
                            using (Stream stream = Application.GetResourceStream(new Uri("/TaldaVia.Manager;component/Images/belvovio.spore.jpg", UriKind.Relative)).Stream)
                            using (var bitmap = new Bitmap(stream))
                            {
                                using (var font = new System.Drawing.Font("微软雅黑", 16, System.Drawing.FontStyle.Regular, GraphicsUnit.Point))
                                using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(255, 75, 60, 48)))
                                using (Graphics g = Graphics.FromImage(bitmap))
                                {
                                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                                    // The text is laid out inside the 150 by 160 rectangle whose
                                    // top-left corner is at (54, 10) on the template image.
                                    g.DrawString(book.Name
                                        , font
                                        , brush
                                        , new RectangleF(54, 10, 150, 160));
                                }
                                // An earlier export with the same file name is removed before
                                // saving.
                                if (File.Exists(destination))
                                {
                                    File.Delete(destination);
                                }
                                // Single throws unless exactly one installed encoder has the JPEG
                                // MIME type; that exception lands in the catch and marks the book
                                // as failed.
                                var codec = ImageCodecInfo.GetImageEncoders().Single(o => o.MimeType == "image/jpeg");
                                var encoderParameters = new EncoderParameters(1);
                                encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 100L);
                                bitmap.Save(destination, codec, encoderParameters);
                            }
                            // The manifest is written into the book's own folder so the GetFiles
                            // call below picks it up along with the book's other files.
                            if (File.Exists(destination))
                            {
                                var sourceFolder = Globals.GetBookFolder(book.Guid);
                                var tempXml = Path.Combine(sourceFolder, "manifest.xml");
                                Globals.SaveXml(book, tempXml);
                                // Files ending in .db and the file cover.90.jpg, both matched
                                // without regard to case, are left out; GetFiles lists only the
                                // folder's top level, so subfolders are not included.
                                var files = Directory.GetFiles(sourceFolder)
                                .Where(o => !o.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                                    && Path.GetFileName(o).ToLower() != "cover.90.jpg").ToArray();
                                // FileMode.Open requires the JPEG saved above and opens it with
                                // the stream at its start; FileWriter receives that stream.
                                using (var fileStream = new FileStream(destination, FileMode.Open))
                                {
                                    var writer = new SporeDisc.FileWriter(fileStream);
                                    writer.Write(files);
                                }
                                // The manifest exists only for the export, so it is removed from
                                // the book folder afterwards.
                                if (File.Exists(tempXml))
                                {
                                    File.Delete(tempXml);
                                }
                            }
                        }
                        catch
                        {
                            failures.Add(book.Name);
                        }
                    }
                };
                worker.ProgressChanged += (s, args) =>
                {
                    splash.SubTitle.Content = args.UserState.ToString();
                    splash.Progress.Content = string.Format("{0}/{1}", args.ProgressPercentage, exports.Count);
                    splash.ProgressBar.Value = 100 * (args.ProgressPercentage - 1) / exports.Count;
                };
                worker.RunWorkerCompleted += (s, args) =>
                {
                    window.MessageBoxContainer.Visibility = System.Windows.Visibility.Hidden;
                    window.MessageBoxContainer.Children.Clear();
                    // failures is filled only in DoWork, and RunWorkerCompleted runs after DoWork
                    // has returned, so the list is complete when read here.
                    if (failures.Count > 0)
                    {
                        MessageBox.Show(string.Format("以下图书导出失败：{0}\r\n其余图书已导出到 {1}", string.Join("、", failures), path), "书中圣", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    // Reached only when every book was exported.
                    MessageBox.Show(string.Format("所选择的图书已导出到 {0}\r\n现在可以通过Zune同步到手机上，然后通过手机上的本地导入功能将图书添加到书库。", path), "书中圣", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Returns a subfolder of the user's Pictures folder, creating it if needed. DoNotVerify
        /// makes GetFolderPath return the path without checking that it exists, and CreateDirectory
        /// makes every missing folder along the path.
        /// </summary>
        private static string PrepareExportFolder()
        {
            var MyPictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "书中圣");
            if (!Directory.Exists(MyPictures))
            {
                Directory.CreateDirectory(MyPictures);
            }
            return MyPictures;
        }

        /// <summary>
        /// Local copy shown by BooksBox; filled by Initialize and then kept in step with
        /// ViewModel.Instance.Books.
        /// </summary>
        public ObservableCollection<Book> Books { get; set; }

        /// <summary>
        /// Mirrors ViewModel changes into Books: new items are appended and old items are removed
        /// by equality. A Replace event carries both lists and is applied as an add followed by a
        /// remove.
        /// </summary>
        private void Books_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Book book in e.NewItems)
                {
                    Books.Add(book);
                }
            }

            if (e.OldItems != null)
            {
                foreach (Book book in e.OldItems)
                {
                    Books.Remove(book);
                }
            }

            // Recounted after every change so the count label matches Books.
            this.BooksCount.Text = this.Books.Count.ToString();
        }

        /// <summary>
        /// Runs once per control and never in the designer. A LoadingView covers the window while a
        /// worker copies ViewModel.Instance.Books into Books, one book at a time, on the UI thread.
        /// Only after the copy does it select the first book, show the count and attach
        /// Books_CollectionChanged.
        /// </summary>
        public void Initialize()
        {
            if (!DesignerProperties.GetIsInDesignMode(this) && !isInitialized)
            {
                isInitialized = true;
                var window = Application.Current.MainWindow as MainWindow;
                window.MessageBoxContainer.Visibility = System.Windows.Visibility.Visible;
                var waiting = new LoadingView();
                window.MessageBoxContainer.Children.Add(waiting);
                this.BooksBox.DataContext = Books;

                var autoEvent = new AutoResetEvent(false);
                var worker = new BackgroundWorker();
                worker.DoWork += (s, args) =>
                {
                    foreach (var o in ViewModel.Instance.Books)
                    {
                        // Books is bound to BooksBox, so it is changed only on the UI thread. The
                        // worker waits for each add before queuing the next, which keeps the adds
                        // one per dispatcher call and in order.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Books.Add(o);
                            autoEvent.Set();
                        }));
                        autoEvent.WaitOne();
                    }
                };
                worker.RunWorkerCompleted += (s, args) =>
                {
                    this.BooksBox.SelectedItem = this.Books.FirstOrDefault();
                    this.BooksCount.Text = this.Books.Count.ToString();
                    // Attached after the copy, so later ViewModel changes reach Books through
                    // Books_CollectionChanged.
                    ViewModel.Instance.Books.CollectionChanged += Books_CollectionChanged;
                    window.MessageBoxContainer.Visibility = System.Windows.Visibility.Collapsed;
                    window.MessageBoxContainer.Children.Clear();
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Starts a copy drag whenever the mouse moves over an item with the left or right button
        /// down and at least one book is selected. The selected books are converted to
        /// BookInformation contracts and stored under the List&lt;BookInformation&gt; type as the
        /// data format. DoDragDrop does not return until the drop ends.
        /// </summary>
        private void ListBoxItemPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed
                || e.RightButton == MouseButtonState.Pressed)
            {
                if (this.BooksBox.SelectedItems.Count > 0)
                {
                    var books = new List<BookInformation>();
                    foreach (var book in this.BooksBox.SelectedItems)
                    {
                        books.Add((book as Book).ToContract());
                    }

                    var data = new DataObject(typeof(List<BookInformation>), books);
                    DragDrop.DoDragDrop(this.BooksBox, data, DragDropEffects.Copy);
                }
            }
        }

        private void AddBook_Click(object sender, RoutedEventArgs e)
        {
            AddBook();
        }

        /// <summary>
        /// Marking the event handled keeps the context menu from opening when nothing is selected.
        /// </summary>
        private void BooksBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (this.BooksBox.SelectedItems.Count == 0)
            {
                e.Handled = true;
            }
        }

        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.BooksBox.SelectedItems.Count == 0)
            {
                return;
            }
            DeleteBook();
        }

        private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.BooksBox.SelectedItems.Count == 0)
            {
                return;
            }
            ExportBook();
        }

        /// <summary>
        /// Only a single selection changes the details panel; with none or several selected it
        /// keeps showing the last single book.
        /// </summary>
        private void BooksBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.BooksBox.SelectedItems.Count == 1)
            {
                DetailsPanel.Visibility = System.Windows.Visibility.Visible;
                DetailsPanel.DataContext = this.BooksBox.SelectedItems[0];
            }
        }

        private void GroupBook_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Edits only one book; with several selected a message is shown instead. The EditorView
        /// works on BooksBox.SelectedItem, and its Closed event hides the overlay again.
        /// </summary>
        private void EditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.BooksBox.SelectedItems.Count > 1)
            {
                MessageBox.Show("暂时不支持批量更改");
                return;
            }
            var window = Application.Current.MainWindow as MainWindow;
            window.MessageBoxContainer.Visibility = System.Windows.Visibility.Visible;
            var view = new EditorView();
            window.MessageBoxContainer.Children.Clear();
            window.MessageBoxContainer.Children.Add(view);
            view.DataContext = this.BooksBox.SelectedItem;
            view.Closed += (s, args) =>
            {
                window.MessageBoxContainer.Visibility = System.Windows.Visibility.Hidden;
                window.MessageBoxContainer.Children.Clear();
            };
        }

        /// <summary>
        /// Imports data from a chosen folder through DataUpgrader. ProgressReporter reports 100 *
        /// index / total with the text "index/total", so index 3 of 12 gives 25 and "3/12".
        /// ItemAttacher reports each imported Book with percentage -1 and blocks until the UI
        /// thread has added it.
        /// </summary>
        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            var fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.ShowDialog();
            // With no folder chosen SelectedPath stays empty and nothing runs.
            if (!string.IsNullOrEmpty(fbd.SelectedPath))
            {
                var window = Application.Current.MainWindow as MainWindow;
                window.MessageBoxContainer.Visibility = System.Windows.Visibility.Visible;
                var splash = new SplashMask()
                {
                    Title = { Content = "正在导入：" }
                };
                window.MessageBoxContainer.Children.Add(splash);
                var autoEvent = new AutoResetEvent(false);
                var worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };
                worker.DoWork += (s, args) =>
                {
                    var worker2 = s as BackgroundWorker;
                    new DataUpgrader()
                    {
                        ProgressReporter = (index, total, current) =>
                        {
                            worker2.ReportProgress(100 * index / total, new object[] { current, string.Format("{0}/{1}", index, total) });
                        },
                        ItemAttacher = item =>
                        {
                            worker2.ReportProgress(-1, item);
                            autoEvent.WaitOne();
                        }
                    }.Import(fbd.SelectedPath);
                };
                worker.ProgressChanged += (s, args) =>
                {
                    // -1 marks a book to add; any other value is a percentage, with an object[]
                    // holding the current item and the "index/total" text.
                    if (args.ProgressPercentage == -1)
                    {
                        ViewModel.Instance.AddBook(args.UserState as Book);
                        autoEvent.Set();
                    }
                    else
                    {
                        var userstate = args.UserState as object[];
                        splash.SubTitle.Content = userstate[0].ToString();
                        splash.Progress.Content = userstate[1].ToString();
                        splash.ProgressBar.Value = args.ProgressPercentage;
                    }
                };
                worker.RunWorkerCompleted += (s, args) =>
                {
                    window.MessageBoxContainer.Visibility = System.Windows.Visibility.Hidden;
                    window.MessageBoxContainer.Children.Clear();
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Rebuilds the device entries at the top of the book context menu each time it opens.
        /// Entries from the last opening are found by their "device" tag and removed. Then, if any
        /// ApplicationInstance is known, a separator and one sync entry per instance are inserted.
        /// </summary>
        private void BookMenu_Opened(object sender, RoutedEventArgs e)
        {
            var menu = sender as ContextMenu;
            if (menu != null)
            {
                // Copied to a list because items are removed from menu.Items inside the loop;
                // Cast<Control> requires every menu item to be a Control.
                var items = menu.Items.Cast<Control>().ToList();
                foreach (var item in items)
                {
                    if (item.Tag != null && item.Tag.ToString() == "device")
                    {
                        menu.Items.Remove(item);
                    }
                }

                if (ApplicationInstance.All.Count > 0)
                {
                    // Inserting each entry at index 0 puts them above the separator, in reverse
                    // order of ApplicationInstance.All.
                    menu.Items.Insert(0, new Separator() { Tag = "device" });
                    foreach (var application in ApplicationInstance.All)
                    {
                        var functionItem = new MenuItem()
                        {
                            Tag = "device",
                            Header = string.Format("同步到 {0}", application.ApplicationInformation.DeviceName),
                            DataContext = application
                        };
                        // The entry's DataContext is its ApplicationInstance, which item_Click
                        // reads back.
                        functionItem.Click += item_Click;
                        menu.Items.Insert(0, functionItem);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the selected books to the device instance behind the clicked entry. guids holds
        /// only the Guids of selected books whose Hash matches no book in the instance's
        /// IsolatedStorageInformation.Books, and the full list of contracts is passed along with
        /// them.
        /// </summary>
        private void item_Click(object sender, RoutedEventArgs e)
        {
            if (this.BooksBox.SelectedItems.Count > 0)
            {
                var item = sender as MenuItem;
                var application = item.DataContext as ApplicationInstance;
                if (application != null)
                {
                    var books = new List<BookInformation>();
                    foreach (var book in this.BooksBox.SelectedItems)
                    {
                        books.Add((book as Book).ToContract());
                    }

                    // The query is deferred and runs once, when ToArray below evaluates it.
                    var bookInfos = books.Where(o => application.IsolatedStorageInformation.Books.FirstOrDefault(b => b.Hash == o.Hash) == null);
                    var guids = bookInfos.Select(o => o.Guid).ToArray();
                    application.UploadBook(books, guids, null);
                }
            }
        }
    }
}
