/*
 * Event handlers and helpers of the editor form for an animated GIF: HTML template menu entries,
 * the loop-count setting, adding, deleting and reordering frames, subtitle import and export, and
 * loading a GIF into editable frames. Loading has two stages: LoadGif uses GDI+ to build one
 * visual ImageInfo per frame with a positive delay. A BackgroundWorker then runs DecodeGifBitmap,
 * and on the UI side DecodeProcedure and DecodeCompleted build the Frame list from TIFF temp files
 * written by GetRealImages. _frames, _images and the list view rows are addressed by the same row
 * index. Every edit goes through SetDirty, which releases _animatedImage so the GIF file is not
 * held open.
 */
namespace animatedgifeditor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Media.Imaging;
    using System.Windows.Forms;

    public partial class Editor : Form
    {
        #region Metodi
        
        #region Gestore eventi
        
        /// <summary>
        /// Adds one menu entry for each custom template found at the top level of the templates
        /// folder, skipping files already listed in AppSettings.Templates. Each entry's Tag holds
        /// the full path, which tsddbHtml_DropDownItemClicked later passes to the export. The
        /// entries are removed again in tsddbHtml_DropDownClosed, so each opening rescans the
        /// folder.
        /// </summary>
        private void tsddbHtml_DropDownOpening(object sender, EventArgs e)
        {
            string[] templateFiles = Directory.GetFiles(AppSettings.AppDataTemplatesFolder,"*.htm?",SearchOption.TopDirectoryOnly);
            // The first Templates.Length entries are the built-in templates, so custom entries
            // start right after them and come before the fixed items at the end of the menu.
            int insertIndex = AppSettings.Templates.Length;
            string templateFilename;
            string templateName;
            ToolStripMenuItem mi;
            Image image;

            foreach (string templateFile in templateFiles)
            {
                templateFilename = Path.GetFileName(templateFile);
                // The match is on file name only, so a file in the folder whose name is a built-in
                // template is not listed twice.
                if (!AppSettings.Templates.Contains(templateFilename))
                {
                    // Underscores become spaces and each word is title-cased, e.g.
                    // "my_audio_page.html" becomes "My Audio Page".
                    templateName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Path.GetFileNameWithoutExtension(templateFile).Replace("_", " "));
                    mi = new ToolStripMenuItem(templateName);
                    mi.Tag = templateFile;
                    image = null;
                    // The icon is picked from the name: any name containing "audio"
                    // (case-insensitive) gets the HTML5 page icon, and every other name gets the
                    // plain HTML page icon.
                    if (templateName.ToLower().Contains("audio"))
                    {
                        image=this.tsmiHtml5Page.Image;
                    }
                    else
                    {
                        image=this.tsmiHtmlPage.Image;
                    }
                    if(image!=null)
                    {
                        mi.Image=image;
                    }
                    tsddbHtml.DropDownItems.Insert(insertIndex, mi);
                    // Advancing the index keeps the entries in the order GetFiles returned them.
                    insertIndex++;
                }
            }
        }


        /// <summary>
        /// Removes the entries added on opening, walking backwards so indices stay valid. The loop
        /// starts at Count - 3, so exactly two fixed items after the custom ones are kept. Example:
        /// 3 built-in templates, 2 custom entries and 2 trailing items give Count 7, and i runs 4
        /// then 3, removing the two custom entries.
        /// </summary>
        void tsddbHtml_DropDownClosed(object sender, System.EventArgs e)
        {
           for (int i = tsddbHtml.DropDownItems.Count - 3; i >= AppSettings.Templates.Length; i--)
           {
               tsddbHtml.DropDownItems.RemoveAt(i);
           }
        }

        /// <summary>
        /// Exports with a custom template only when the clicked item lies in the same index range
        /// that tsddbHtml_DropDownOpening fills: at or after the built-in templates and before the
        /// last two items. Clicks on any other item are left to their own handlers.
        /// </summary>
        void tsddbHtml_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            int index;
            if (e.ClickedItem != null)
            {
                index = (e.ClickedItem.OwnerItem as ToolStripDropDownButton).DropDownItems.IndexOf(e.ClickedItem);
                if (index >= AppSettings.Templates.Length && index < (e.ClickedItem.OwnerItem as ToolStripDropDownButton).DropDownItems.Count - 2)
                {
                    // The Tag set in tsddbHtml_DropDownOpening holds the template's full path.
                    this.ExportToHtmlPage(MenuExportToHtml.ExportToCustomHtml, e.ClickedItem.Tag.ToString());
                }
            }
        }

        void tsmiOpenTemplatesFolder_Click(object sender, System.EventArgs e)
        {
            // The process's file name is the templates folder itself, so the shell decides how to
            // open it.
            Process process=new Process();
            process.StartInfo.FileName = AppSettings.AppDataTemplatesFolder;
            process.Start();
        }

        void tsmiHtmlPage_Click(object sender, System.EventArgs e)
        {
            ExportToHtmlPage(MenuExportToHtml.ExportToHtml, null);
        }

        void tsmiHtml5Page_Click(object sender, System.EventArgs e)
        {
            ExportToHtmlPage (MenuExportToHtml.ExportToHtml5, null);
        }

        void tsmiStyleSubtitles_Click(object sender, EventArgs e)
        {
            // The path is wrapped in quotes so that a path containing spaces reaches Notepad as
            // one argument.
            Process.Start("notepad.exe", "\"" + this.SubtitlesStyleFile + "\"");
        }
        
        void tsddbOptions_DropDownOpened(object sender, System.EventArgs e)
        {
            // Snapshot of the loop-count text taken when the Options menu opens.
            // tsddbOptions_DropDownClosed compares against it.
            _repetitionsSaved = tscboGifRepetitions.Text;
        }

        void tsddbOptions_DropDownClosed(object sender, System.EventArgs e)
        {
            // The value is validated and applied once, when the menu closes, and only if the text
            // differs from the snapshot.
            if (tscboGifRepetitions.Text != _repetitionsSaved)
                Repetitions_Changed(sender, e);
        }

        /// <summary>
        /// On success the accepted text is kept in the combo's Tag and the document is marked
        /// dirty. On failure the user is warned ("Select a value or enter an integer!") and the
        /// combo reverts to the Tag text. This relies on Tag having been set before the first
        /// rejected entry.
        /// </summary>
        void Repetitions_Changed(object sender, EventArgs e)
        {
            if (ValidateRepetitions(tscboGifRepetitions.Text))
            {
                tscboGifRepetitions.Tag = tscboGifRepetitions.Text;
                SetDirty();
            }
            else
            {
                MessageBox.Show("Выберите значение или введите целое число!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                tscboGifRepetitions.Text = tscboGifRepetitions.Tag.ToString();
            }
        }
        
        /// <summary>
        /// Verify if the text in combo can be converted to int32
        /// </summary>
        /// <param name="text">May be empty</param>
        bool ValidateRepetitions(string text)
        {
            int i=0;
            if(tscboGifRepetitions.ComboBox.SelectedIndex == -1 && int.TryParse(tscboGifRepetitions.ComboBox.Text, out i)==false)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Lets the user pick one or more image files, turns them into frames and appends them. The
        /// dialog filter is built from the GDI+ encoders installed on the machine, with an "All
        /// Picture Files" entry first.
        /// </summary>
        void AddImage(object sender, EventArgs e)
        {
            using (FileDialogs.OpenFileDialog dlg = new FileDialogs.OpenFileDialog())
            {
                // The filter starts empty and the delimiter is empty for the first codec, so no
                // leading "|" is produced.
                dlg.Filter = "";
				ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
				string delimiter = string.Empty;
				dlg.DefaultExt = ".png";
                string allExtensions = "";
				foreach (ImageCodecInfo ici in info)
				{
					// The first 8 characters of the codec name are dropped and "Codec" becomes
					// "Files". For example, "Built-in PNG Codec" gives " PNG Files", and Trim
					// removes the leftover space.
					string codecName = ici.CodecName.Substring(8).Replace("Codec", "Files").Trim();
					// {3} is used twice, producing pairs such as "PNG Files (*.png)|*.png"
					// appended to what is already there.
					dlg.Filter = string.Format("{0}{1}{2} ({3})|{3}", dlg.Filter, delimiter, codecName, ici.FilenameExtension.ToLower());
					delimiter = "|";
					allExtensions += ici.FilenameExtension.ToLower() + ";";
				}
				// Every extension was followed by ';', so the last one is trimmed to leave a clean
				// pattern list.
				if (allExtensions.Length > 0)
					allExtensions = allExtensions.TrimEnd(';');
				// The combined entry is placed first, so the dialog opens showing every supported
				// picture type.
				dlg.Filter = string.Format("{0}|{1}|{2}", "All Picture Files", allExtensions, dlg.Filter);
				dlg.Multiselect = true;
				
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string[] filenames = dlg.FileNames;

                    // With more than one file selected, SortFileNames sets the order in which the
                    // frames are appended.
                    if (filenames.Length > 1)
                        filenames = SortFileNames(filenames);

                    List<SimplifiedGifFrame> frames = new List<SimplifiedGifFrame>();
                    foreach (string fullname in filenames)
                    {
                        // A missing file is reported and skipped; the remaining files are still
                        // added.
                        if (File.Exists(fullname))
                            AddImagesFromFile(fullname, ref frames);
                        else
                            MessageBox.Show("Файл " + fullname + " не существует!");
                    }
                    AddFrames(frames);

                    // The bitmaps collected here are disposed as soon as AddFrames returns, so
                    // this method treats them as its own.
                    foreach (SimplifiedGifFrame frame in frames)
                        frame.Image.Dispose();

                    frames.Clear();
                }
            }
            // Runs whether or not the dialog was confirmed.
            SetControlsEnable();
        }

        /// <summary>
        /// Deletes the selected frames, rebuilds the stored image of any kept frame that followed a
        /// deleted one, and then selects the item that now occupies the deleted block's position.
        /// The code reads indici[Count - 1] as the highest selected index.
        /// </summary>
        void DeleteImage(object sender, EventArgs e)
        {
            if (lstImages.SelectedItems.Count == 0)
                return;
            
            _itemsSelectedIndex = new List<int>();

            ListView.SelectedIndexCollection indici = lstImages.SelectedIndices;
            // Position of the first item after the deleted block once the block is gone. Example:
            // with rows 2, 3 and 4 selected, 4 - 3 + 1 = 2, so the row that was 5 becomes row 2
            // and is selected.
            int indiceNuovaSelezione = indici[indici.Count - 1] - indici.Count + 1;
            // When the deletion reaches the end of the list, the new selection falls back to the
            // last remaining row. Example: 6 rows with 4 and 5 selected give 4; 6 - 2 - 1 = 3 is
            // less than 4, so 3 is used.
            if (lstImages.Items.Count - indici.Count - 1 < indiceNuovaSelezione)
                indiceNuovaSelezione--;

            // Marked dirty before any file is rewritten, so _animatedImage is released first.
            SetDirty();

            //delete di immagini non consecutive: bisogna ricalcolare le trasparenze per le immagini successive
            List<ListViewItem> itemsNotToDelete = new List<ListViewItem>();
            foreach (ListViewItem itemToCheck in lstImages.Items)
            {
                if (!indici.Contains(itemToCheck.Index)) 
                    itemsNotToDelete.Add(itemToCheck);
            }
			
            // -1 means no kept row has been seen yet, i.e. every row before the current one is
            // being deleted.
            int indexOfPreviousKeptItem=-1;
            foreach (ListViewItem itemNotToDelete in itemsNotToDelete)
            {
                // A gap larger than 1 means at least one deleted row sits right before this kept
                // row. Example: kept rows 0 and 3 give a gap of 3 at row 3, so row 3 is rebuilt.
                // Row 0 against -1 has a gap of 1 and is not rebuilt.
                if (itemNotToDelete.Index - indexOfPreviousKeptItem > 1)
                {//bisogna controllare se le immagini cancellate hanno influenzato la trasparenza rispetto quella precedente
			        if (itemNotToDelete.Index+1<_frames.Count)//a meno che non sia l'ultima immagine...
			        {
				        //il frame successivo ha l'indexed file in comune con quello che sto cancellando
				        _frames[itemNotToDelete.Index+1].IndexedImageFile=null;
			        }
		            Frame currentFrame=_frames[itemNotToDelete.Index];
                    // Only frames that leave the previous picture in place and have a transparent
                    // colour are rebuilt, because their file holds only what differs from the
                    // frame before, as the Subtract call below recreates.
                    if (currentFrame.DisposalMethod == gifengine.DisposalMethod.NoDisposalOrUnspecified || currentFrame.DisposalMethod == gifengine.DisposalMethod.DoNotDispose)
                    {//questa ha trasparenza, bisogna controllarla
                        if (currentFrame.TransparentColour != System.Drawing.Color.Empty)
                        {
                            // With no kept frame before it, this frame becomes the first one. Its
                            // full visual image is copied over its frame image. GetVisualImage is
                            // called only to create that file when it is missing, and its bitmap
                            // is thrown away.
                            if (indexOfPreviousKeptItem == -1)
                            {//le precedenti sono state cancellate
                                if(!File.Exists(_images[itemNotToDelete.Index].ImageFile))
                                    GetVisualImage(itemNotToDelete.Index).Dispose();//if currently the subtitled file doesn't exist, generate it
                                if(File.Exists(_images[itemNotToDelete.Index].ImageFile))
                                    File.Copy(_images[itemNotToDelete.Index].ImageFile, currentFrame.ImageInfo.ImageFile, true);
                            }
                            else
                            {
                                // Otherwise the difference is recomputed against the nearest kept
                                // frame, not the deleted one, and saved over this frame's image
                                // file. All three bitmaps are disposed here.
                                Bitmap bitmapPrevious = Editor.GetVisualImageWithoutSubtitle(indexOfPreviousKeptItem);
                                Bitmap bitmapCurrent = Editor.GetVisualImageWithoutSubtitle(itemNotToDelete.Index);
                                Bitmap bitmapDifference = animatedgifrecorder.BitmapOperations.Subtract(bitmapPrevious, bitmapCurrent, currentFrame.TransparentColour);
                                bitmapDifference.Save(currentFrame.ImageInfo.ImageFile);
                                bitmapPrevious.Dispose();
                                bitmapCurrent.Dispose();
                                bitmapDifference.Dispose();
                            }
                        }
                    }
                }
                
                // Updated for every kept row, whether or not it was rebuilt.
                indexOfPreviousKeptItem = itemNotToDelete.Index;
            }

            // Removal runs from the highest index down so that the lower indices still point at
            // the right entries. _frames and _images lose the same index, which keeps them aligned
            // with the list rows.
            for (int i = indici.Count - 1; i >= 0; i--)
            {
                Frame frame = _frames[indici[i]];
                _frames.RemoveAt(indici[i]);
                frame.Dispose();
                _images.RemoveAt(indici[i]);
            }

            RefreshListOfFrames();

            // Relies on the index computed at the start being valid for the shortened list.
            if (lstImages.Items.Count > 0)
            {
                lstImages.Items[indiceNuovaSelezione].Selected = true;
                lstImages.SelectedItems[0].EnsureVisible();
                lstImages.SelectedItems[0].Focused = true;
            }
            else
            {
                // With no frames left, the preview bitmap is released rather than left showing a
                // deleted frame.
                if (pictureBox1.Image != null)
                {
                    pictureBox1.Image.Dispose();
                    pictureBox1.Image = null;
                }
            }
            SetControlsEnable();
            lstImages.Focus();

            GC.Collect();
        }

        /// <summary>
        /// Moves the selected rows one place up. Nothing happens while _frameChanging is set, or
        /// when the topmost selected row is already first, so the block always moves as a whole.
        /// Rows are moved in ascending order, each into the slot just freed. Example: rows 2 and 3
        /// move 2→1 and then 3→2.
        /// </summary>
        void MoveUp(object sender, System.EventArgs e)
        {
            if (_frameChanging)
                return;

            if (lstImages.SelectedItems.Count == 0)
                return;
        	
            ListView.SelectedIndexCollection indici = lstImages.SelectedIndices;
        	
            if (indici[0] == 0)
                return;

            SetDirty();

            foreach (int i in indici)
                MoveFrame(i, i - 1);

            // Cumulative times depend on frame order, so they are recomputed after the move.
            CalculateCumulativeTime();
            RefreshFrameInfo();
        }

        /// <summary>
        /// Mirror of MoveUp: it stops if the last selected row is already at the bottom and moves
        /// rows from the highest down, so each one goes into a slot already vacated.
        /// </summary>
        void MoveDown(object sender, System.EventArgs e)
        {
            if (_frameChanging)
                return;
            
            if (lstImages.SelectedItems.Count == 0)
                return;
            
            ListView.SelectedIndexCollection indici = lstImages.SelectedIndices;
        	
            if (indici[indici.Count - 1] == lstImages.Items.Count - 1)
                return;

            SetDirty();

            for (int i = indici.Count - 1; i >= 0; i--)
                MoveFrame(indici[i], indici[i] + 1);

            CalculateCumulativeTime();
            RefreshFrameInfo();
        }
        
        void tsmiBuyLicense_Click(object sender, System.EventArgs e)
        {
            Buy.GotoOrderPage();
        }
        
        /// <summary>
        /// Saves the frames' subtitles to a text file chosen by the user. It stops with a notice
        /// when there are none. The suggested name is the GIF's base name with ".txt".
        /// </summary>
        void tsmiExportSubtitles_Click(object sender, System.EventArgs e)
        {
            if (!this.HasSubtitles(_frames))
            {
                MessageBox.Show("Текущий GIF не содержит субтитров.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            string filename = null;
            using (FileDialogs.SaveFileDialog sfd = new FileDialogs.SaveFileDialog())
            {
                sfd.FileName = Path.GetFileNameWithoutExtension(_filename) + ".txt";
                sfd.Filter = "Txt Files (*.txt)|*.txt";
                sfd.RestoreDirectory = true;
                // An unsaved GIF has no folder of its own, so the dialog starts in the GIF folder
                // from AnimatedGifsFolder. Otherwise it starts beside the GIF.
                if (_filename == _newAnimatedGifName)
                    sfd.InitialDirectory = this.AnimatedGifsFolder();
                else
                    sfd.InitialDirectory = Path.GetDirectoryName(_filename);
                DialogResult res = sfd.ShowDialog();
                if (res == DialogResult.OK)
                {
                    filename = sfd.FileName;
                    // An existing file that TestReadOnly reports false for is refused, and
                    // filename is cleared so no export happens.
                    if (File.Exists(filename) && !TestReadOnly(filename))
                    {
                        MessageBox.Show("Файл " + filename + " только для чтения.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        filename = null;
                    }
                }
            }
            
            if (!string.IsNullOrEmpty(filename))
                this.ExportSubtitles(filename);
        }

        /// <summary>
        /// Reads subtitles from a text file and assigns them to frames by start time. A missing
        /// file or a file without subtitles ends the command with a message, and the frames stay
        /// untouched.
        /// </summary>
        void tsmiImportSubtitles_Click(object sender, System.EventArgs e)
        {
            string filename = null;
            using (FileDialogs.OpenFileDialog dlg = new FileDialogs.OpenFileDialog())
            {
                dlg.Filter = "Txt Files (*.txt)|*.txt";
                dlg.RestoreDirectory = true;
                if (_filename == _newAnimatedGifName)
                    dlg.InitialDirectory = this.AnimatedGifsFolder();
                else
                    dlg.InitialDirectory = Path.GetDirectoryName(_filename);
                DialogResult res = dlg.ShowDialog();
                if (res == DialogResult.OK)
                {
                    if (File.Exists(dlg.FileName))
                        filename = dlg.FileName;
                    else
                        MessageBox.Show("Файл " + dlg.FileName + " не существует!");
                }
            }
            
            if (!string.IsNullOrEmpty(filename))
            {
                List<Subtitle> subtitles=SubtitleMaker.ReadTxt(filename);
                if (subtitles.Count==0)
                {
                    MessageBox.Show("Файл " + filename + " не содержит субтитров!", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                this.ImportSubtitles(subtitles);
            }
        }

        /// <summary>
        /// Delete and Insert on the list act like the delete and add commands. Passing null for
        /// sender and args is fine because neither handler reads them.
        /// </summary>
        void lstImages_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Delete)
            {
                DeleteImage(null,null);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == System.Windows.Forms.Keys.Insert)
            {
                AddImage(null, null);
                e.Handled = true;
                return;
            }
        }

        void lstImages_SelectedIndexChanged(object sender, EventArgs e)
        {
        	RefreshFrameInfo();
        }

        /// <summary>
        /// Column 4 holds the subtitles, as RefreshSubtitles shows. A width of -2 makes it fill the
        /// list's remaining width. A zero width is treated as hidden and left alone.
        /// </summary>
        void lstImages_Resize(object sender, EventArgs e)
        {
            if (lstImages.Columns.Count == 0)
                return;
            
            if (lstImages.Columns[4].Width == 0)
                return;

            lstImages.Columns[4].Width = -2;
        }

        /// <summary>
        /// Tracks selected row indices in the order they were selected. DeleteImage and LoadGif
        /// reset the list.
        /// </summary>
        void lstImages_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            if (e.IsSelected)
                _itemsSelectedIndex.Add(e.ItemIndex);
            else
                _itemsSelectedIndex.Remove(e.ItemIndex);
        }
        #endregion
        
        /// <summary>
        /// Every frame loses its old subtitle and takes the text of the first subtitle whose
        /// StartTime equals the frame's start, in seconds. Delays are in hundredths of a second.
        /// Example: delays of 50 and 25 give starts of 0, 0.5 and 0.75. A subtitle at 0.6 matches
        /// no frame, because the comparison is exact.
        /// </summary>
        void ImportSubtitles(List<Subtitle> subtitles)
        {
            decimal cumulativeTime = 0;//seconds
            foreach (Frame frame in _frames)
            {
                // Cleared even when no subtitle matches later, so no old text survives the import.
                if(!string.IsNullOrEmpty(frame.Subtitle))
                {
                    frame.Subtitle=null;
                }
                foreach (Subtitle subtitle in subtitles)
                {
                    if (subtitle.StartTime == cumulativeTime)
                    {
                        frame.Subtitle = subtitle.Text;
                        break;
                    }
                }
                cumulativeTime += (decimal)frame.Delay / 100;
            }
            
            SetDirty();
            
            RefreshSubtitles();
        }

        /// <summary>
        /// Copies each frame's subtitle into column 4 of its row, showing null as an empty cell.
        /// </summary>
        void RefreshSubtitles()
        {
            string subtitle;
            foreach (ListViewItem lvi in lstImages.Items)
            {
                subtitle = _frames[lvi.Index].Subtitle;
                if(subtitle==null)
                    subtitle = string.Empty;
                lvi.SubItems[4].Text = subtitle;
            }
        }

        /// <summary>
        /// Marks the document changed and drops _animatedImage. The finally block sets it to null
        /// even if Dispose throws. This overload refreshes through SetControlsEnable; the one below
        /// passes the sender to UpdateControls instead.
        /// </summary>
        void SetDirty()
        {
            _dirty = true;
            try
            {
                // This image could lock the gif file, so it must be disposed now, otherwise you will get: "A generic error occurred in GDI+."
                if (_animatedImage != null)
                    _animatedImage.Dispose();
            }
            finally
            {
                _animatedImage = null;
            }

			SetControlsEnable();
		}
		
        void SetDirty(object sender)
        {
            _dirty = true;
            try
            {
                // This image could lock the gif file, so it must be disposed now, otherwise you will get: "A generic error occurred in GDI+."
                if (_animatedImage != null)
                    _animatedImage.Dispose();
            }
            finally
            {
                _animatedImage = null;
            }

			UpdateControls(sender);
		}
		
		/// <summary>
		/// Fills the disposal-method combo through data binding: Name is shown and Method is the
		/// value, which lets SummarizeValues select an entry by SelectedValue. The form's
		/// BindingContext is assigned because binding a DataSource needs one. The combo starts with
		/// no selection.
		/// </summary>
		void PrepareDisposalMethodCombo()
		{
			tscboDisposalMethod.Items.Clear();
			List<DisposalMethodItem> disposalMethods = new List<DisposalMethodItem>();
			disposalMethods.Add(new DisposalMethodItem(gifengine.DisposalMethod.DoNotDispose));
			disposalMethods.Add(new DisposalMethodItem(gifengine.DisposalMethod.RestoreToPrevious));
			disposalMethods.Add(new DisposalMethodItem(gifengine.DisposalMethod.RestoreToBackgroundColor));
			disposalMethods.Add(new DisposalMethodItem(gifengine.DisposalMethod.NoDisposalOrUnspecified));
			tscboDisposalMethod.ComboBox.BindingContext = this.BindingContext;
			tscboDisposalMethod.ComboBox.DataSource = disposalMethods;
			tscboDisposalMethod.ComboBox.DisplayMember = "Name";
			tscboDisposalMethod.ComboBox.ValueMember = "Method";
			tscboDisposalMethod.SelectedIndex = -1;
		}
		
		/// <summary>
		/// Returns the last used GIF folder, creating it if it has gone. If that is not possible,
		/// or no folder was stored, it falls back to the shell's My Pictures folder, and then to
		/// the .NET one when the shell path does not exist.
		/// </summary>
		string AnimatedGifsFolder()
		{
            string folder = AppSettings.AnimatedGifLastUsedFolder;
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch
                {
                    folder = string.Empty;
                }
            }
            if (string.IsNullOrEmpty(folder))
            {
                folder = animatedgifrecorder.AppSettings.GetSpecialFolder(animatedgifrecorder.NativeMethods.SpecialFolderCSIDL.CSIDL_MYPICTURES);

                if (!Directory.Exists(folder))
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            return folder;
		}
		
        /// <summary>
        /// Returns "Help Generator" under the user's Documents folder, creating it when missing.
        /// Directory creation errors are not caught here.
        /// </summary>
        string HelpGeneratorFolder()
		{
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Help Generator");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
		}
		
		#region Load

        #region using GifBitmapDecoder class
        /// <summary>
        /// Loads a GIF for editing. It resets all state, validates the file with GDI+, builds a
        /// visual ImageInfo for each frame with a positive delay, and then hands the detailed
        /// decoding to a BackgroundWorker. The frame list is filled only when the worker completes,
        /// so the form is not ready when this method returns.
        /// </summary>
        private void LoadGif(string gifFullname)
        {
            Cursor.Current = Cursors.WaitCursor;

            // All per-file state is cleared and the temp folder emptied before the new file is
            // opened.
            _images = new List<ImageInfo>();

            DisposeFrames();
            _frames = new List<Frame>();

            Image image = pictureBox1.Image;
            pictureBox1.Image = null;
            if (image != null)
                image.Dispose();

            RefreshListOfFrames();

            ClearTempFolder();
            _itemsSelectedIndex = new List<int>();

            if (_imageFileWatcher != null)
            {
                _imageFileWatcher.Dispose();
                _imageFileWatcher = null;
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
            _animatedImage = Helper.LoadBitmap(gifFullname);
            if (_animatedImage == null)
            {
                MessageBox.Show("Файл " + gifFullname + " не поддерживается.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Cursor.Current = Cursors.Default;
                return;
            }

            // The file must really be a GIF and must be animatable; a single-image GIF is
            // rejected.
            if (!_animatedImage.RawFormat.Equals(ImageFormat.Gif) || !ImageAnimator.CanAnimate(_animatedImage))
            {
                MessageBox.Show("Файл " + gifFullname + " не допустимый GIF.", AppSettings.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                _animatedImage.Dispose();
                _animatedImage = null;
                Cursor.Current = Cursors.Default;
                return;
            }

            // In on-demand mode a second copy of the GIF is kept and saved to a temp file.
            // Failures while saving are ignored.
            if (_saveVisualImagesOnDemand)
            {
                if (_animatedImageClone != null)
                    _animatedImageClone.Dispose();

                _animatedImageClone = Helper.LoadBitmap(gifFullname);
                try
                {
                    _gifImageFileClone = Helper.TempFileName();
                    _animatedImageClone.Save(_gifImageFileClone);
                }
                catch
                { 
                }
            }

		    // The file name and recent list are updated only after the file passed validation.
		    _filename = gifFullname;
            AddFileToRecent(_filename);

            CreateFileWatchers();

            DisableControls();
            FrameDimension frameDimension = new FrameDimension(_animatedImage.FrameDimensionsList[0]);
            int frameCount = _animatedImage.GetFrameCount(frameDimension);

            int currentStep = tspbProgress.Step;
            int currentMaximum = tspbProgress.Maximum;
            tspbProgress.Step = 1;
            // The bar gets two units per frame. Example: 20 frames give a maximum of 40. The loop
            // below adds only 0.1 per frame, and GetRealImages spreads whatever remains up to the
            // maximum.
            tspbProgress.Maximum = 2 * frameCount;

            tsslInfo.Text = "Декодирование ...";
            tspbProgress.Visible = true;

            double progressValue = 0;
            double ratio = 0.1;
            //to get the right image we have to take first one propertyItem

            int modifiedFrameIndex = 0;
            // The frame delay property holds one 4-byte value per frame, in hundredths of a
            // second.
            byte[] delays = _animatedImage.GetPropertyItem(Helper.PropertyTagFrameDelay).Value;
            // Skips leading zero-delay frames to find the first frame actually shown. Example:
            // delays 0, 0, 10 give index 2.
            while (BitConverter.ToInt32(delays, 4 * modifiedFrameIndex) == 0)
            {
                modifiedFrameIndex++;
                // When every frame has delay 0, the last frame is the first visual image.
                if (modifiedFrameIndex >= frameCount - 1)
                    break;
            }

            _animatedImage.SelectActiveFrame(frameDimension, modifiedFrameIndex);
            // The first visual image is always rendered, even in on-demand mode.
            System.Drawing.Bitmap nonIndexedImage = animatedgifrecorder.BitmapOperations.CreateNonIndexedImage(_animatedImage);

            _images.Add(CreateImageInfo(nonIndexedImage, modifiedFrameIndex, "visual"));
            nonIndexedImage.Dispose();
            nonIndexedImage = null;
            modifiedFrameIndex++;

            for (; modifiedFrameIndex < frameCount; modifiedFrameIndex++)
            {
                // Zero-delay frames get no visual image, matching DecodeCompleted, which also
                // skips them, so both lists stay aligned.
                if (BitConverter.ToInt32(delays, 4 * modifiedFrameIndex) > 0)
                {
                    // In on-demand mode nonIndexedImage stays null here, so CreateImageInfo
                    // receives no bitmap for later frames.
                    if(!_saveVisualImagesOnDemand)
                    {
                        _animatedImage.SelectActiveFrame(frameDimension, modifiedFrameIndex);
                        nonIndexedImage = animatedgifrecorder.BitmapOperations.CreateNonIndexedImage(_animatedImage);
                    }
                    _images.Add(CreateImageInfo(nonIndexedImage, modifiedFrameIndex, "visual"));
                    if (nonIndexedImage != null)
                    {
                        nonIndexedImage.Dispose();
                        nonIndexedImage = null;
                    }
                }

                progressValue += ratio;
                tspbProgress.Value = (int)progressValue;
            }

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            // DecodeGifBitmap runs off the UI thread, while ProgressChanged and RunWorkerCompleted
            // update the controls.
            bw.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                DecodeGifBitmap(gifFullname);
            };
            bw.ProgressChanged += delegate(object o, ProgressChangedEventArgs args)
            {
                tspbProgress.PerformStep();
            };
            bw.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                try
                {
                    // Any exception from building the frames is shown in full and the wait cursor
                    // is cleared. The progress bar settings saved above are restored in both
                    // cases.
                    DecodeProcedure();
                    DecodeCompleted();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    Cursor.Current = Cursors.Default;
                }
                

                tspbProgress.Step = 1;
                tspbProgress.Step = currentStep;
                tspbProgress.Maximum = currentMaximum;
            };

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Rebuilds the visual image list from _animatedImage, which must not be null. It deletes
        /// the current visual image files, adds an entry without a bitmap for each frame with a
        /// positive delay, and refreshes the clone by saving _animatedImage to a new temp file and
        /// loading it back. Errors while deleting files or refreshing the clone are ignored.
        /// </summary>
        void ReLoadGif()
        {
            // delete subtitled visual images
            foreach (ImageInfo imageInfo in _images)
            {
                if (File.Exists(imageInfo.ImageFile))
                {
                    try
                    {
                        File.Delete(imageInfo.ImageFile);
                    }
                    catch
                    { 
                    }
                }
            }
            _images.Clear();

            FrameDimension frameDimension = new FrameDimension(_animatedImage.FrameDimensionsList[0]);
            int frameCount = _animatedImage.GetFrameCount(frameDimension);
            byte[] delays = _animatedImage.GetPropertyItem(Helper.PropertyTagFrameDelay).Value;
            for (int modifiedFrameIndex = 0; modifiedFrameIndex < frameCount; modifiedFrameIndex++)
            {
                if (BitConverter.ToInt32(delays, 4 * modifiedFrameIndex) > 0)
                {
                    _images.Add(CreateImageInfo(null, modifiedFrameIndex, "visual"));
                }
            }
            
            if (_animatedImageClone != null)
                _animatedImageClone.Dispose();
            try
            {
                _gifImageFileClone = Helper.TempFileName();
                _animatedImage.Save(_gifImageFileClone);
                _animatedImageClone = Helper.LoadBitmap(_gifImageFileClone);
            }
            catch
            { 
            }
            
            // With a row selected that frame is shown again; otherwise the preview shows a copy of
            // the whole animation, and the old preview bitmap is disposed.
            if (lstImages.SelectedItems.Count != 0)
            {
                lstImages.Focus();
                DisplaySelectedFrame();
            }
            else
            {
                if (_animatedImage != null)
                {
                    Image image = pictureBox1.Image;
                    pictureBox1.Image = (Image)_animatedImage.Clone();
                    if (image != null)
                        image.Dispose();
                }
            }

            ResizeWindow();
        }

        /// <summary>
        /// Sizes the window so the preview fits beside the list. Example: splitter at 200 with
        /// width 4 and a 320-pixel image gives a client width of 524. This needs pictureBox1.Image
        /// to be set.
        /// </summary>
        void ResizeWindow()
        {
            int width = this.splitContainer1.SplitterDistance + this.splitContainer1.SplitterWidth + pictureBox1.Image.Width;
            int height = pictureBox1.Image.Height + toolStrip1.Height + this.statusStrip.Height;
            this.ClientSize = new Size(width, height);
        }

        /// <summary>
        /// Builds the editable Frame list after background decoding. _decoder's frames and the TIFF
        /// files from GetRealImages are walked with one shared index that advances for every frame,
        /// skipped or not, so both are assumed to list the same frames in the same order.
        /// Zero-delay frames are left out, as in LoadGif.
        /// </summary>
        void DecodeCompleted()
        {
            int indexBitmapDecoder = 0;
            List<gifengine.FrameImageInfo> realImages = GetRealImages(_filename);
            foreach (gifengine.GifFrame decFrame in _decoder.Frames)
            {
                bool skipFrame = (decFrame.Delay == 0);
                if (!skipFrame)
                {
                    Frame frame = new Frame(realImages[indexBitmapDecoder]);
                    frame.IndexedImageFile = realImages[indexBitmapDecoder].ImageFile;
                    frame.Delay = decFrame.Delay;
                    frame.DisposalMethod = decFrame.DisposalMethod;
                    frame.ExpectsUserInput = decFrame.ExpectsUserInput;
                    frame.TransparentColour = decFrame.TransparentColour;
                    frame.Position = decFrame.Position;
                    frame.Comment = decFrame.Comment;
                    // A comment whose usage is "Субтитры" ("Subtitles") becomes the frame's
                    // subtitle. The raw comment is kept as well.
                    if (!string.IsNullOrEmpty(frame.Comment))
                    {
                        GifFrameComment gifComment = new GifFrameComment(decFrame.Comment);
                        switch (gifComment.Usage)
                        {
                            case "Субтитры":
                                frame.Subtitle = gifComment.Value;
                                break;
                        }
                    }
                    _frames.Add(frame);
                }
                indexBitmapDecoder++;
            }

            // The decoder's frames and the decoder itself are disposed once their values have been
            // copied.
            foreach (gifengine.GifFrame decFrame in _decoder.Frames)
            {
                decFrame.Dispose();
            }
            _decoder.Dispose();
            realImages.Clear();

            GC.Collect();

            RefreshListOfFrames();
            pictureBox1.Image = (Image)_animatedImage.Clone();
            ResizeWindow();
            
            // Without a Netscape extension, the loop count is set to -1.
            if (_decoder.NetscapeExtension != null)
                GifRepetitions = _decoder.NetscapeExtension.LoopCount;//-1 = repeat indefinitely
            else
                GifRepetitions = -1;

            // A freshly loaded file starts clean.
            _dirty = false;
            UpdateTitle();
            
            ResetFrameValues();
            SetControlsEnable();

            // Force a garbage collection to occur.
            GC.Collect();
            // Wait for all finalizers to complete before continuing.
            System.GC.WaitForPendingFinalizers();
            
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Blank values in the delay and disposal controls mean that nothing is selected.
        /// </summary>
        void ResetFrameValues()
        {
            tsnudDelay.Value = 0;
            tscboDisposalMethod.ComboBox.SelectedIndex = -1;
        }

        void ResetValues()
        {
            ResetFrameValues();
            GifRepetitions = 0;
        }

        /// <summary>
        /// Shows the shared delay and disposal method of the selected frames, or blanks a control
        /// when the frames differ. With no selection the defaults remain: no disposal and a delay
        /// of 100, shown as 1.0.
        /// </summary>
        void SummarizeValues()
        {
            gifengine.DisposalMethod dm = gifengine.DisposalMethod.NoDisposalOrUnspecified;
            int delay = 100;
            bool checkDm = false;
            bool checkDelay = false;
            int itemsChecked = 0;

            foreach (ListViewItem item in lstImages.SelectedItems)
            {
                gifengine.GifFrame frame = _frames[item.Index];
                if (itemsChecked == 0)
                {
                    dm = frame.DisposalMethod;
                    delay = frame.Delay;
                }
                else
                {
                    if (dm != frame.DisposalMethod)
                        checkDm = true;

                    if (delay != frame.Delay)
                        checkDelay = true;
                }
                itemsChecked++; 
            }

            if (checkDm)
            {
                tscboDisposalMethod.ComboBox.SelectedIndex = -1;
                // The index is set a second time if the first assignment did not leave the combo
                // empty.
                if (tscboDisposalMethod.ComboBox.SelectedIndex != -1)
                    tscboDisposalMethod.ComboBox.SelectedIndex = -1;
            }
            else
            {
                tscboDisposalMethod.ComboBox.SelectedValue = dm;
            }

            if (checkDelay)
            {
                tsnudDelay.Value = 0;
            }
            else
            {
                // Delays are hundredths of a second. Delay 10 gives 0.10, which equals its
                // one-place rounding, so one decimal is shown ("0.1"). Delay 15 gives 0.15, so two
                // decimals are shown.
                decimal realDelay = Math.Round((decimal)delay / 100, 2);
                if (realDelay == Math.Round(realDelay, 1))//0.10 = 0.1
                    tsnudDelay.NumericUpDown.DecimalPlaces = 1;
                else
                    tsnudDelay.NumericUpDown.DecimalPlaces = 2;
                tsnudDelay.Value = realDelay;
            }
        }

        /// <summary>
        /// Decodes every raw GIF frame with WPF, including zero-delay ones, and saves each as a
        /// TIFF temp file along with its pixel size. BitmapCacheOption.None decodes on access, so
        /// each frame is saved while the stream is still open.
        /// </summary>
        List<gifengine.FrameImageInfo> GetRealImages(string gifFileFullName)
        {
            List<gifengine.FrameImageInfo> frameImages = new List<gifengine.FrameImageInfo>();
            using (Stream imageStreamSource = new FileStream(gifFileFullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder = new GifBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                
                //update progress bar
                double progressValue = tspbProgress.Value;
                // Spreads the remaining progress evenly over the frames. Example: maximum 40 with
                // the value at 2 over 19 frames advances 2 per frame.
                int differenceProgressBar = tspbProgress.Maximum - tspbProgress.Value;//tspbProgress.Maximum = 2 * _animatedImage.GetFrameCount(frameDimension)
                double ratio =(double)differenceProgressBar / (double)decoder.Frames.Count;
                
                foreach (BitmapFrame bitmapframe in decoder.Frames)
                {
                    string frameFile = Helper.TempFileName();
                    this.SaveBitmapSource(bitmapframe, frameFile);

                    gifengine.FrameImageInfo imageFileInfo = new gifengine.FrameImageInfo(frameFile, new Size(bitmapframe.PixelWidth, bitmapframe.PixelHeight));
                    frameImages.Add(imageFileInfo);
                    progressValue += ratio;
                    if ((int)progressValue <= tspbProgress.Maximum)
                        tspbProgress.Value = (int)progressValue;
                    // Lets the UI repaint and update the progress bar during this loop.
                    Application.DoEvents();
                }
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return frameImages;
        }
        /// <summary>
        /// Same walk as GetRealImages, but each frame is converted to a GDI+ Bitmap kept in memory.
        /// The caller receives the bitmaps and is responsible for disposing them.
        /// </summary>
        List<Bitmap> GetIndexedImages(string gifFileFullName)
        {
            List<Bitmap> indexedBitmaps = new List<Bitmap>();
            using (Stream imageStreamSource = new FileStream(gifFileFullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder = new GifBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                
                //update progress bar
                double progressValue = tspbProgress.Value;
                int differenceProgressBar = tspbProgress.Maximum - tspbProgress.Value;//tspbProgress.Maximum = 2 * _animatedImage.GetFrameCount(frameDimension)
                double ratio =(double)differenceProgressBar / (double)decoder.Frames.Count;
                
                foreach (BitmapFrame bitmapframe in decoder.Frames)
                {
                    Bitmap indexedImage = this.BitmapFromSource(bitmapframe);
                    indexedBitmaps.Add(indexedImage);
                    progressValue += ratio;
                    if ((int)progressValue <= tspbProgress.Maximum)
                        tspbProgress.Value = (int)progressValue;
                    Application.DoEvents();
                }
            }
            return indexedBitmaps;
        }

        bool SaveBitmapSource(BitmapFrame bitmapsource, string filename)
        {
            bool ret = true;
            try
            {
                //save temp image
                // Frames are written as TIFF so the decoded pixels are kept without loss. Errors
                // are swallowed, and false is returned.
                BitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(bitmapsource);
                using (Stream saveImageStream = File.Create(filename))
                {
                    encoder.Save(saveImageStream);
                }
            }
            catch
            {
                ret = false;
            }
            

            return ret;
        }

		#endregion

		#endregion

		#endregion
    }
}
