/*
 * Maps FTP servers onto the app's common wrapper operations: listing, creating, deleting, moving,
 * renaming, uploading and downloading files, and giving a local streaming URL. Each operation
 * borrows a FluentFTP client from the shared pool for this server through Client(), runs its
 * commands, and hands the client back through ReturnClient() in a finally block, so a client is
 * held only while one call runs. Failures are not thrown; they come back as a ResultType holding
 * false and, where known, an exception. Login failures become AuthenticateException, and a refused
 * TLS certificate becomes UntrustCertificateException, so the caller can tell them apart from
 * other errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;
using FluentFTP;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;

namespace Tallenia.Wrappers
{
    //----------
    // Ftp IO
    //----------
    class FtpWrapper : BaseWrapper
    {
        /// <summary>
        /// The pooled client borrowed by the current operation; null when nothing is borrowed.
        /// </summary>
        private FtpClient _ftp;

        static FtpWrapper()
        {
            // Runs once for the type, before the first wrapper is built, so FluentFTP's trace
            // output is off for all FTP work.
            FtpTrace.EnableTracing = false;
        }

        public FtpWrapper(ServerInfo si)
        {
            this.serverInfo = si;
        }

        /// <summary>
        /// Hands back a client still held when the wrapper is collected, so that an operation which
        /// never reached its finally block does not keep a pooled connection.
        /// </summary>
        ~FtpWrapper()
        {
            ReturnClient();
        }

        /// <summary>
        /// Takes a client from the pool on first use and then keeps returning the same one until
        /// ReturnClient clears it, so all the steps of one operation share one connection.
        /// </summary>
        protected FtpClient Client()
        {
            if (_ftp == null)
            {
                _ftp = FtpConnPool.SharedPool().GetClient(this.serverInfo);
            }
            return _ftp;
        }

        /// <summary>
        /// Gives the client back to the pool keyed by this server and clears the field, so the next
        /// Client() call borrows again; calling it twice is harmless.
        /// </summary>
        protected void ReturnClient()
        {
            if (_ftp != null)
            {
                FtpConnPool.SharedPool().ReturnClient(this.serverInfo, _ftp);
                _ftp = null;
            }
        }

        #region ------> Get Info
        /// <summary>
        /// Lists one folder and turns each entry into Metadata that points back at folderMeta as
        /// its parent; returns false with no list if cancellation is seen partway through.
        /// </summary>
        public async override Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            try
            {
                FtpClient conn = Client();
                // SizeModify asks FluentFTP for each entry's size and modification time, which
                // fill FileSize and LastModifiedTime below.
                var ftpItems = await conn.GetListingAsync(folderMeta.Path, FtpListOption.SizeModify, base.CancelToken);
                List<Metadata> contents = new List<Metadata>(ftpItems.Length);
                foreach(var item in ftpItems)
                {
                    if (IsCancellationRequested)
                    {
                        return new ResultType(false);
                    }

                    // Servers may list the current and parent entries; dropping them keeps the
                    // folder from containing itself or its parent.
                    if (item.Name.Equals(".") || item.Name.Equals("..") )
                    {
                        continue;
                    }

                    Metadata m = new Metadata();
                    m.Path = item.FullName;
                    m.Name = item.Name;
                    m.IsLink = item.Type == FtpFileSystemObjectType.Link;
                    m.IsDir = item.Type == FtpFileSystemObjectType.Directory;
                    // A link's own type does not say what it points at, so its target is listed.
                    // If /pub/latest lists /pub/latest/a.txt and /pub/latest/b.txt it is a folder;
                    // if it lists only /pub/latest itself, or nothing, or the listing throws, it
                    // is treated as a file.
                    if (m.IsLink)
                    {
                        try
                        {
                            // This synchronous listing runs on the same borrowed connection as the
                            // outer listing, once for each link in the folder.
                            FtpListItem[] itms = conn.GetListing(item.FullName);
                            if (itms == null || itms.Length == 0)
                            {
                                m.IsDir = false;
                            }
                            else if (itms.Length == 1 && item.FullName.Equals(itms[0].FullName))
                            {
                                m.IsDir = false;
                            }
                            else
                            {
                                m.IsDir = true;
                            }
                        }
                        catch
                        {
                            m.IsDir = false;
                        }
                    }
                    m.CreationTime = item.Created;
                    m.LastModifiedTime = item.Modified;
                    m.FileSize = item.Size;
                    m.Parent = folderMeta;
                    m.ProtocolType = ProtocolType.FTP;
                    m.ServerID = this.serverInfo.ServerID;
                    contents.Add(m);
                }

                return new ResultType(true, contents);
            }
            catch (FtpAuthenticationException)
            {
                // Caught ahead of the generic handlers so that a failed login is always reported
                // as AuthenticateException.
                return new ResultType(false, new AuthenticateException());
            }
            catch (Exception ex) when (ex.GetBaseException() is System.Security.Authentication.AuthenticationException
                                       && !serverInfo.GetBoolPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE))
            {
                // The TLS handshake refused the server's certificate; the caller asks the user to
                // trust it, which sets BYPASS_UNTRUST_CERTIFICATE (see FtpConnPool). The refused
                // session is dropped, not pooled, so that a retry connects anew.
                _ftp?.Dispose();
                _ftp = null;
                return new ResultType(false, new UntrustCertificateException());
            }
            catch (FtpCommandException ftEx)
            {
                // 530 is the FTP "not logged in" reply, so it is reported as a login failure
                // rather than a plain command error.
                if (ftEx.CompletionCode == "530")
                {
                    return new ResultType(false, new AuthenticateException());
                }
                return new ResultType(false, ftEx);
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
            finally
            {
                // Runs on every exit, including the early cancel return inside the loop.
                ReturnClient();
            }
        }
        #endregion

        #region ------> Create File/Folder
        /// <summary>
        /// FTP has no command to create an empty file here, so an empty local file is made in the
        /// cache and uploaded under the new name.
        /// </summary>
        public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                Metadata createMeta = new Metadata();
                createMeta.Parent = parentFolder;
                // Gives the upload's cache path its place under the server folder; Path is then
                // replaced, but Name stays newFileName, and the upload uses Name to build the
                // server path.
                createMeta.Path = PathUtil.Combine(parentFolder.Path, newFileName);
                createMeta.Name = newFileName;
                createMeta.ServerID = this.serverInfo.ServerID;

                string tmpupload = CacheUtil.CachePath(createMeta, false);
                createMeta.Path = tmpupload;
                // Removes any cached file left over under the same name before the empty file is
                // created.
                CommonUtil.DeleteFileQuietly(tmpupload);
                // Create returns an open stream; closing it at once leaves a zero-length file and
                // frees it for the upload to read.
                File.Create(tmpupload).Close();

                // The blank file is made only if the upload succeeds; its result is returned.
                ResultType rt = await UploadLocalFileToServerFolderAsync(createMeta, parentFolder, null);
                CommonUtil.DeleteFileQuietly(tmpupload);
                return rt;
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public async override Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            // Starts from a copy of the parent so fields such as server and protocol carry over;
            // only the parent, name and path are changed.
            Metadata newFolderMeta = parentFolder.Clone() as Metadata;
            newFolderMeta.Parent = parentFolder;
            newFolderMeta.Name = newFolderName;
            newFolderMeta.Path = PathUtil.Combine(parentFolder.Path, newFolderName);

            try
            {
                var ok = await Client().CreateDirectoryAsync(newFolderMeta.Path, base.CancelToken);
                if (ok)
                {
                    return new ResultType(true, newFolderMeta);
                }
                // Caught just below, so a false reply from the server comes back as a failed
                // result that still carries the intended folder metadata.
                throw new GenericException("Failed to create folder!");
            }
            catch (Exception ex)
            {
                return new ResultType(false, newFolderMeta, ex);
            }
            finally
            {
                ReturnClient();
            }
        }
        #endregion

        #region ------> Delete Files/Folders
        /// <summary>
        /// Deletes the items in list order and stops at the first exception. Items already removed
        /// stay removed, and the error is returned.
        /// </summary>
        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            // Remote server(s)
            try
            {
                FtpClient conn = Client();
                for (int i = 0, length = serverFileFolderList.Count; i < length; i++)
                {
                    if (serverFileFolderList[i].IsDir)
                    {
                        // FluentFTP's DeleteDirectoryAsync removes the folder together with its
                        // contents, so no walk of the tree is done here.
                        await conn.DeleteDirectoryAsync(serverFileFolderList[i].Path, base.CancelToken);
                    }
                    else
                    {
                        await conn.DeleteFileAsync(serverFileFolderList[i].Path, base.CancelToken);
                    }
                }
                return new ResultType();
            }
            catch(Exception ex)
            {
                return new ResultType(false, ex);
            }
            finally
            {
                ReturnClient();
            }
        }
        #endregion

        #region ------> Download/Upload
        public async override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile,
                                                                                  Metadata localFile,
                                                                                  ProgressCallback progress)
        {
            try
            {
                FtpClient conn = Client();
                // Reports bytes done against the size recorded in serverFile and calls
                // ResetCancelTimer on every progress report, so the call happens as often as data
                // arrives.
                var progressHandler = new Progress<FtpProgress>(p => 
                {
                    if (progress != null)
                    { 
                        progress(p.TransferredBytes, serverFile.FileSize);
                    }
                    this.ResetCancelTimer();
                });
                // Any existing local file is overwritten, and the transfer is not checked after it
                // ends.
                var ok = await conn.DownloadFileAsync(localFile.Path, serverFile.Path, FtpLocalExists.Overwrite, FtpVerify.None, progressHandler, base.CancelToken);
                if (ok.IsFailure())
                {
                    return new ResultType(false, "Download Failed.");
                }

                // A cancel that arrives after a successful transfer still returns false, and the
                // local timestamps are left unchanged.
                if (IsCancellationRequested)
                {
                    return new ResultType(false);
                }

                // Gives the local copy the server's creation and modification times.
                CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
            finally
            {
                ReturnClient();
            }
        }

        public async override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile,
                                                                                  Metadata serverFolder,
                                                                                  ProgressCallback progress)
        {
            try
            {
                FtpClient conn = Client();
                // The total for progress comes from the local file on disk and is read once,
                // before the transfer starts.
                long total = CommonUtil.GetFileSize(localFile.Path);
                var progressHandler = new Progress<FtpProgress>(p => {
                    if (progress != null)
                        { 
                        progress(p.TransferredBytes, total);
                    }
                    this.ResetCancelTimer();
                });

                var serverPath = PathUtil.Combine(serverFolder.Path, localFile.Name);
                // Overwrites a server file of the same name; false tells FluentFTP not to create
                // missing server folders, so serverFolder must already exist.
                var rt = await conn.UploadFileAsync(localFile.Path, serverPath, FtpRemoteExists.Overwrite, false, FtpVerify.None, progressHandler, CancelToken);
                if (rt.IsFailure())
                {
                    return new ResultType(false, "Upload Failed.");
                }

                if (IsCancellationRequested)
                {
                    return new ResultType(false);
                }

                // Time stamp sync
                DateTime lastModifyTime = File.GetLastWriteTime(localFile.Path);
                // Copies the local write time to the server copy, which is the FTP counterpart of
                // the timestamp update after a download.
                conn.SetModifiedTime(serverPath, lastModifyTime);

                // The new file's metadata is cloned from the folder, so any field not reset here,
                // such as sizes or times, keeps the folder's value.
                Metadata metaNew = serverFolder.Clone() as Metadata ;
                metaNew.Name = localFile.Name;
                metaNew.Path = serverPath;
                metaNew.Parent = serverFolder;
                metaNew.IsDir = false;
                return new ResultType(true, metaNew);
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
            finally
            {
                ReturnClient();
            }
        }

        #endregion

        #region ------> Stream Support
        /// <summary>
        /// Ignores meta and always returns the loopback URL of the local player HTTP server on its
        /// FTP path; Task.Run only supplies the awaitable.
        /// </summary>
        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            ResultType rt = new ResultType();
            await Task.Run(()=>
            {
                var url = string.Format("http://127.0.0.1:{0}/ftp", GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER);
                rt = new ResultType(true, url);
            });
            return rt;
        }
        #endregion

        #region ------> Move/Rename
        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            try
            {
                FtpClient conn = Client();
                // A move is a rename into the target folder that keeps the item's name, so
                // /a/x.txt moved to /b becomes /b/x.txt.
                string to = PathUtil.Combine(toParentFolder.Path, from.Name);
                await conn.RenameAsync(from.Path, to, this.CancelToken);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
            finally
            {
                ReturnClient();
            }
        }

        public async override Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            try
            {
                FtpClient conn = Client();
                // Keeps the item in its current folder and swaps only the last path part for
                // to.Name; if the parent of from.Path is /a/b and to.Name is new.txt, the target
                // is /a/b/new.txt.
                string newPath = PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(from.Path), to.Name);
                    await conn.RenameAsync(from.Path, newPath, this.CancelToken);
                    return new ResultType();
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
            finally
            {
                ReturnClient();
            }
        }
        #endregion

        #region ------> Search
        public override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, 
                                                                     string searchKey, 
                                                                     HashSet<string> ignoreFolders,
                                                                     ISearchHandler searchHandler)
        {
            // Uses the base class search unchanged, which works from the folder listing given
            // above.
            return base.SearchContentsRecursiveAsync(startFolder, searchKey, ignoreFolders, searchHandler);
        }
        #endregion

        #region ------> Static Methods
        /// <summary>
        /// Builds the root from the saved server settings alone, without contacting the server.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            try
            {
                Metadata m = new Metadata();
                m.Path = this.serverInfo.Path;
                m.Name = this.serverInfo.DisplayName;
                m.IsDir = true;
                m.ProtocolType = ProtocolType.FTP;
                m.ServerID = this.serverInfo.ServerID;
                return m;
            }
            catch (Exception ex)
            {
                CommonUtil.ShowError(ex.Message);
            }
            return null;
        }
        #endregion

        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            // The reader takes this wrapper and uses it for the server settings it reads.
            return new FtpStreamReader(this, metadata);
        }

        /// <summary>
        /// FTP servers make no thumbnails; they are made from the file's data instead.
        /// </summary>
        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            return Task.FromResult(new ResultType(false));
        }
    }
}
