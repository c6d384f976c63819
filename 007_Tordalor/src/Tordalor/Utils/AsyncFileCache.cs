/*
 * Stores byte-array entries as files in one directory and reads or writes them with the Begin/End
 * asynchronous pattern. Each entry name is turned into a path through GetFullFileName, and
 * GetEntries turns file names back into entry names through PathEscape.UnEscape. A read or write
 * opens a FileStream and puts it in an AsyncIOState attached to the returned result object. The
 * completion callback then closes the stream and completes that result, and the caller calls the
 * matching End method to get the bytes or the failure. Touch and writes set an entry's last write
 * time, which ExpireEntries compares against its age limit.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;

namespace Tordalor.Utils
{
    class AsyncFileCache
    {
        // all file/directory names passed as parameter are RELATIVE manes. This is to allow escaping multiple path components
        // we prepend the current directory to it using Path.Combine

        private string _fullDirName;
        private object _syncRoot = new object();

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A rooted dirName is used as is, while a relative one is placed under the directory
        /// holding the executing assembly, so "cache" resolves beside the program file rather than
        /// under the process working directory. The directory is created if it is absent, so later
        /// calls can rely on it existing.
        /// </summary>
        public AsyncFileCache(string dirName)
        {
            if (Path.IsPathRooted(dirName))
            {
                _fullDirName = dirName;
            }
            else
            {
                string myPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                _fullDirName = Path.Combine(Path.GetDirectoryName(myPath), dirName);
            }

            if (!Directory.Exists(_fullDirName))
            {
                Directory.CreateDirectory(_fullDirName);
            }

        }

        /// <summary>
        /// Entry names go through PathEscape.Escape before being joined to the cache directory, so
        /// callers work with entry names and never with file paths.
        /// </summary>
        private string GetFullFileName(string entry)
        {
            string escapedFileName = PathEscape.Escape(entry);
            return Path.Combine(_fullDirName, escapedFileName);

        }

        public bool EntryExists(string entry)
        {
            return File.Exists(GetFullFileName(entry));                        
        }

        /// <summary>
        /// File.SetLastWriteTimeUtc throws if the entry file does not exist, so Touch never creates
        /// an entry.
        /// </summary>
        public void Touch(string entry)
        {
            File.SetLastWriteTimeUtc(GetFullFileName(entry), DateTime.UtcNow);
        }

        public void Delete(string entry)
        {
            File.Delete(GetFullFileName(entry));
        }

        #region Read asynchronous operations

        public IAsyncResult BeginReadEntry(string entry, int maxSize, AsyncCallback userCallback, object state)
        {
            /*
                Uses the utility class AsyncResult and the data state bag AsyncIOState
                Delegates user state as the state argument to AsyncResult 
             */

            Utilities.AsyncResult<byte[]> asyncResult = new Utilities.AsyncResult<byte[]>( userCallback, state);
            // Opened with useAsync set to true for overlapped reads, and FileShare.Read lets other
            // readers open the same entry at once. A missing entry makes this constructor throw
            // before any result is returned.
            FileStream fs = new FileStream(GetFullFileName(entry), FileMode.Open, FileAccess.Read, FileShare.Read, 1024, true);
            IAsyncResult   ar = null;

            try
            {
                long fileSize= fs.Length;
                // An oversized file throws straight to the caller instead of completing the
                // result, and the finally block still closes the stream because ar is still null.
                if(fileSize > maxSize)
                {
                    throw new ArgumentOutOfRangeException(string.Format("File size {0} exceeds max size {1}", fileSize, maxSize));
                }

                // The buffer holds the whole file, so an entry comes back as one array, and the
                // int cast below cannot overflow because fileSize is at most maxSize.
                byte[] ioBuffer = new byte[fileSize];
                AsyncIOState data = new AsyncIOState(fs, ioBuffer); ;

                asyncResult.Data = data;

                try
                {
                    ar = fs.BeginRead(ioBuffer, 0, (int)fileSize, ReadEntryCompleted, asyncResult);
                }
                catch(Exception e)
                {
                    asyncResult.SetAsCompleted(e, true);
                }
            }
            finally
            {
                // ar stays null when the size check or BeginRead threw, and then no callback will
                // run to close the stream, so it is closed here.
                if(ar == null)
                {
                    fs.Close();
                }
            }


            return asyncResult;

        }

        /// <summary>
        /// Notification that below call completed
        /// </summary>
        /// <param name="ar"></param>        
        /// 
        private void ReadEntryCompleted(IAsyncResult ar)
        {
            Utilities.AsyncResult<byte[]> asyncResult = ar.AsyncState as Utilities.AsyncResult<byte[]>;
            AsyncIOState data = (AsyncIOState)asyncResult.Data;
            FileStream fs = data.Fs;
            
            try
            {
                // A read can return fewer bytes than asked, so a short read advances the offset
                // and issues another BeginRead with this callback and the same result. For a
                // 10-byte file read as 4 and then 6 bytes, BytesRead becomes 4 and then 10, a last
                // zero-length read returns 0, and the buffer is completed.
                int nBytes = fs.EndRead(ar);
                if(nBytes > 0 && nBytes < data.ReadBuffer.Length)
                {
                    // yet another read
                    data.BytesRead += nBytes;
                    fs.BeginRead(data.ReadBuffer, data.BytesRead, data.ReadBuffer.Length - data.BytesRead, this.ReadEntryCompleted, asyncResult);
                }
                else
                {
                    // The stream is closed before the result is completed, so the file handle is
                    // released by the time the result reports that it is done.
                    fs.Close();
                    asyncResult.SetAsCompleted(data.ReadBuffer, false);
                }
            }
            catch (Exception ex)
            {
                // Failures from EndRead or from a follow-up BeginRead are stored in the result
                // rather than thrown on the I/O callback thread.
                fs.Close();
                asyncResult.SetAsCompleted(ex, false);
            }

        }

        /// <summary>
        /// Only a result returned by BeginReadEntry is accepted here.
        /// </summary>
        public byte[] EndReadEntry(IAsyncResult asyncResult)
        {
            return (asyncResult as Utilities.AsyncResult<byte[]>).EndInvoke();
        }

        #endregion

        #region Write asynchronous operations

        public IAsyncResult BeginWriteEntry(string entry, byte[] buffer, AsyncCallback userCallback, object state)
        {
            /*
                Uses the utility class AsyncResultNoResult and the data state bag AsyncIOState
                Delegates user state as the state argument to AsyncResult 
 
             */

            Utilities.AsyncResultNoResult asyncResult = new Utilities.AsyncResultNoResult( userCallback, state);

            // FileMode.Create truncates an existing entry, and FileShare.None keeps other readers
            // out while the write is in progress.
            FileStream fs = new FileStream( GetFullFileName(entry), FileMode.Create, FileAccess.Write, FileShare.None, 1024, true);            

            IAsyncResult ar = null;
            // A write needs no read buffer, so the state only carries the stream to
            // WriteEntryCompleted.
            AsyncIOState data = new AsyncIOState(fs, null);

            asyncResult.Data = data;

            try
            {
                ar = fs.BeginWrite(buffer, 0, buffer.Length, WriteEntryCompleted, asyncResult);
            }
            catch(Exception e)
            {
                asyncResult.SetAsCompleted(e, true);
            }
            finally
            {
                if(ar == null)
                {
                    fs.Close();
                }
            }

            return asyncResult;
        }

        /// <summary>
        /// Notification that async write operation completed
        /// </summary>
        /// <param name="ar"></param>
        private void WriteEntryCompleted(IAsyncResult ar)
        {
            Utilities.AsyncResultNoResult asyncResult = ar.AsyncState as Utilities.AsyncResultNoResult;
            
            AsyncIOState data = (AsyncIOState)asyncResult.Data;            

            FileStream fs = data.Fs;

            // Closed on success and failure alike, before the result is completed.
            try
            {
                // EndWrite throws any I/O error from the write, and the catch block then completes
                // the result with that exception.
                fs.EndWrite(ar);
                fs.Close();
                asyncResult.SetAsCompleted(null, false);
            }
            catch(Exception e)
            {
                fs.Close();
                asyncResult.SetAsCompleted(e, false);
            }
        }

        public void EndWriteEntry(IAsyncResult asyncResult)
        {
            (asyncResult as Utilities.AsyncResultNoResult).EndInvoke();
        }


        #endregion

        #region entry expiration / listing  / maintenance

        /// <summary>
        /// Age is measured from the UTC last write time, which writes and Touch both update. With
        /// maxTime of one day, a file last written 25 hours ago is deleted and counted. A failure
        /// on one file is logged and skipped, so the remaining files are still checked, and the
        /// count covers deleted files only.
        /// </summary>
        public int ExpireEntries(TimeSpan maxTime)
        {
            // iterate across all files, delete files that old

            string[] entries = Directory.GetFiles(_fullDirName);;
            DateTime now = DateTime.UtcNow;
            int entriesExpired = 0;

            foreach (string entry in entries)
            {
                try
                {
                    if (now - File.GetLastWriteTimeUtc(entry) > maxTime)
                    {
                        File.Delete(entry);
                        entriesExpired++;
                    }                    
                }
                catch(Exception e)
                {
                    log.WarnException(string.Format("Error accessing/deleting file '{0}'", entry), e);
                }

            }
            
            return entriesExpired;
        }


        /// <summary>
        /// Gets a list of all entries in the cache (Does not validate that content is valid)
        /// </summary>
        /// <returns></returns>
        public string[] GetEntries()
        {
            
            // Returns entry names in the same form that callers pass to the other methods, not
            // full paths.
            string[] files = Directory.GetFiles(_fullDirName);
            string[] onlyNames = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                string fname = Path.GetFileName(files[i]);
                onlyNames[i] = PathEscape.UnEscape(fname);
            }
                    

            return onlyNames;
        }

        #endregion

    }
}
