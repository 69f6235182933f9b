/*
 * Keeps a most-recently-used list of file paths, each with a pinned flag, and stores it either
 * under a current-user registry key or in a text file. An Initialize overload must run first: it
 * records the store, loads the list and, when given a form, saves the list from the form's Closing
 * event. Add puts a path at the front and, when the list is full, first drops the last unpinned
 * entry. Both stores keep one entry per item as "path|flag", where flag "1" means pinned.
 */
namespace HelpEditor
{
	using System;
	using System.Collections;
	using System.Windows.Forms;
	using System.IO;
    using System.Diagnostics;
    using Microsoft.Win32;

	public class MRUManager
	{
		public class MruItem
		{
			public MruItem(string fullName, bool pinned)
			{
				FullName = fullName;
				Pinned = pinned;
			}

			public string FullName;
			public bool Pinned;

			[System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
			private static extern bool PathCompactPathEx(System.Text.StringBuilder pszOut, string pszPath, int cchMax, int reserved);

			/// <summary>
			/// Passed to PathCompactPathEx as cchMax, which counts the terminating null, so
			/// compacted text is at most 39 characters.
			/// </summary>
			private int maxDisplayLength = 40;

			/// <summary>
			/// Returns the directory portion of the FullName property in 
			/// a compact form that will fit within our alloted space
			/// </summary>
			/// <returns>A compacted string to fit the MRU menu size</returns>
			public string CompactFolderName()
			{
				return GetDisplayName(Path.GetDirectoryName(FullName));
			}
			
			/// <summary>
			/// Returns the filename portion of the FullName property in 
			/// a compact form that will fit within our alloted space
			/// </summary>
			/// <returns>A compacted string to fit the MRU menu size</returns>
			public string CompactFileName()
			{
				return GetDisplayName(Path.GetFileName(FullName));
			}

			public string GetDisplayName(string fullName)
			{
				return GetShortDisplayName(fullName, maxDisplayLength);
			}

			private string GetShortDisplayName(string longName, int maxLen)
			{
				// The capacity of twice maxLen plus two (82 for the default 40) gives the API more
				// room than the cchMax characters it may write; if the call fails, the uncompacted
				// name is returned instead.
				System.Text.StringBuilder shortName = new System.Text.StringBuilder(maxLen + maxLen + 2);

				if (PathCompactPathEx(shortName, longName, maxLen, 0))
					return shortName.ToString();
				else
					return longName;

			}
		}

		private const string regEntryName = "item";
		/// <summary>
		/// Also bounds how many numbered registry values are read and deleted, and how many file
		/// lines are read and written.
		/// </summary>
		private int maxNumberOfFiles = 10;
		private Form ownerForm;
		private string registryPath;
		private FileInfo _fileMRU;

		/// <summary>
		/// Ordered newest first and holds MruItem objects. MruList hands out this same instance, so
		/// changes made through it are what gets saved.
		/// </summary>
		private ArrayList mruList;

		public MRUManager()
		{
			mruList = new ArrayList();
		}

		public int MaxMRULength
		{
			get{return maxNumberOfFiles;}
			// Values below 1 become 1. Shrinking trims from the end whether or not those items are
			// pinned: with 10 items, setting 6 removes indices 6 to 9.
			set
			{
				maxNumberOfFiles = value;
				if (maxNumberOfFiles < 1)
					maxNumberOfFiles = 1;
				if (mruList.Count > maxNumberOfFiles)
					mruList.RemoveRange(maxNumberOfFiles, mruList.Count - maxNumberOfFiles);
			}
		}
		public ArrayList MruList
		{
			get{return mruList;}
		}
		public void Initialize(Form owner, string regPath)
		{
			ownerForm = owner;
			registryPath = regPath;
		
			ownerForm.Closing += new System.ComponentModel.CancelEventHandler(OnOwnerClosing);

			LoadMRU();
		}
        /// <summary>
        /// This overload attaches no Closing handler, so nothing here saves the list for it.
        /// </summary>
        public void Initialize(string regPath)
        {
           
            registryPath = regPath;
            
            LoadMRU();
        }

        public void Initialize(Form owner, FileInfo fileMRU)
        {
            ownerForm = owner;
            _fileMRU = fileMRU;

            ownerForm.Closing += new System.ComponentModel.CancelEventHandler(OnOwnerClosing);

            LoadMRU(fileMRU);
        }

		/// <summary>
		/// Removing first means a path that is added again moves to the front instead of appearing
		/// twice. Example with a limit of 3 and [A, B pinned, C pinned]: adding D scans from the
		/// back, skips C and B, removes A and gives [D, B, C]. If every slot is pinned, nothing is
		/// removed and the new path is not added.
		/// </summary>
		public void Add(string file)
		{
			Remove(file);
			if(mruList.Count == maxNumberOfFiles)    
			{
				for(int iMru = maxNumberOfFiles - 1; iMru >= 0; iMru--)
				{
					if (!((MruItem)mruList[iMru]).Pinned)
					{
						mruList.RemoveAt(iMru);
						break;
					}
				}
			}
			if(mruList.Count < maxNumberOfFiles)
			{
				MruItem mruItem = new MruItem(file, false);
				mruList.Insert(0, mruItem);
			}
		}

        /// <summary>
        /// Works like Add(string) but gives the new item the pinned flag passed in; a path added
        /// again takes this flag and drops the old one.
        /// </summary>
        public void Add(string file, bool pinned)
        {
            Remove(file);
            if (mruList.Count == maxNumberOfFiles)
            {
                for (int iMru = maxNumberOfFiles - 1; iMru >= 0; iMru--)
                {
                    if (!((MruItem)mruList[iMru]).Pinned)
                    {
                        mruList.RemoveAt(iMru);
                        break;
                    }
                }
            }
            if (mruList.Count < maxNumberOfFiles)
            {
                MruItem mruItem = new MruItem(file, pinned);
                mruList.Insert(0, mruItem);
            }
        }

		/// <summary>
		/// Only the first exact, case-sensitive match is removed. The break must follow RemoveAt,
		/// because continuing a foreach over an ArrayList after changing it throws.
		/// </summary>
		public void Remove(string file)
		{
			int i = 0;
			foreach(MruItem item in mruList)
			{
				if (item.FullName == file)
				{
					mruList.RemoveAt(i);
					break;
				}
				
				i++;
			}
		}

        /// <summary>
        /// Overwrites the file with at most maxNumberOfFiles lines, using the same encoding that
        /// LoadMRU(FileInfo) reads with. A failure is only traced, so the caller never learns of
        /// it.
        /// </summary>
        internal void SaveFileMRU()
        {
            try
            {
                int noItems = mruList.Count;
                if (noItems > maxNumberOfFiles)
                {
                    noItems = maxNumberOfFiles;
                }
                string[] items = new string[noItems];
                for (int i = 0; i < noItems; i++)
                {
                    string entry = ((MruItem)mruList[i]).FullName;
                    string s = "0";

                    if (((MruItem)mruList[i]).Pinned)
                    {
                        s = "1";
                    }

                    entry = entry + "|" + s;

                    items[i] = entry;
                }

                File.WriteAllLines(_fileMRU.FullName, items, System.Text.Encoding.Default);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Saving MRU to " + _fileMRU.FullName + " failed: " + ex.Message);
            }
        }

		/// <summary>
		/// Values item0 up to the current limit are deleted first so that leftovers from a longer
		/// list do not survive. For example, five saved items followed by three current ones would
		/// otherwise leave item3 and item4 to be loaded again. The false argument means a value
		/// that is absent raises no error.
		/// </summary>
		internal void SaveRegistryMRU()
		{
            try 
            {
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (regKey != null)
                    {
                        int noItems = mruList.Count;
                        int i;

                        for (i = 0; i < maxNumberOfFiles; i++)
                        {
                            regKey.DeleteValue(regEntryName + i.ToString(), false);
                        }

                        for (i = 0; i < noItems ; i++)
                        {
                            string entry = ((MruItem)mruList[i]).FullName;
                            string s = "0";
                            if (((MruItem)mruList[i]).Pinned)
                            {
                                s = "1";
                            }
                            entry = entry + "|" + s;

                            regKey.SetValue(regEntryName + i.ToString(), entry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Saving MRU to Registry failed: " + ex.Message);
            }
		}



		/// <summary>
		/// The file store wins whenever Initialize was given a FileInfo; otherwise the registry
		/// path is used.
		/// </summary>
		private void OnOwnerClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
            if (_fileMRU != null)
            {
                SaveFileMRU();
            }
            else
            {
                SaveRegistryMRU();
            }
		}


		/// <summary>
		/// The list is cleared even if the key is missing, which leaves it empty. Reading stops at
		/// the first missing or empty itemN value, so the numbering must have no gaps. An entry
		/// without "|flag" loads as unpinned.
		/// </summary>
		private void LoadMRU()
		{
            try
            {
                mruList.Clear();

                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(registryPath))
                {

                    if (regKey != null)
                    {

                        for (int i = 0; i < maxNumberOfFiles; i++)
                        {
                            string name = regEntryName + i.ToString();
                            string entry = (string)regKey.GetValue(name, "");
                            if (entry.Length == 0)
                                break;
                            string[] values = entry.Split('|');
                            string fullName = values[0]; // file name

                            bool pinned = false;
                            if (values.Length > 1) // Pinned or not
                            {
                                pinned = (values[1] == "1");
                            }

                            MruItem item = new MruItem(fullName, pinned);

                            mruList.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Loading MRU from Registry failed: " + ex.Message);
            }
		}

        /// <summary>
        /// A missing file leaves an empty list. At most maxNumberOfFiles lines are read, and i
        /// counts lines read, not items kept. An empty line ends the read, so entries after a blank
        /// line are ignored.
        /// </summary>
        private void LoadMRU(FileInfo fileMRU)
        {

            try
            {
                mruList.Clear();

                if (!fileMRU.Exists)
                {
                    // no existing file
                    return;
                }

                // Read all content of the FileMRU
                using (StreamReader sr = new StreamReader(fileMRU.FullName, System.Text.Encoding.Default))
                {
                    int i = 0;
                    string line;
                    while ((line = sr.ReadLine()) != null && i < maxNumberOfFiles)
                    {
                        // Counting happens before the empty-line check, so a blank line still
                        // counts toward the limit even though it ends reading.
                        i++;
                        if (line.Length == 0)
                            break;
                        string[] values = line.Split('|');
                        string fullName = values[0]; // file name

                        bool pinned = false;
                        if (values.Length > 1) // Pinned or not
                        {
                            pinned = (values[1] == "1");
                        }

                        MruItem item = new MruItem(fullName, pinned);

                        mruList.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Loading MRU from " + fileMRU.FullName + " failed: " + ex.Message);
            }
        }
	}
}
