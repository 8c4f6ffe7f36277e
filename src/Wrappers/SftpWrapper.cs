/*
 * Maps SFTP servers onto the app's common wrapper operations through SSH.NET. Each operation runs
 * its blocking SSH.NET calls inside Task.Run. It borrows a client from the shared SFTP pool
 * through Client() and gives it back in a finally block, so one connection serves all the steps of
 * that operation. Failures are not thrown; they come back as a ResultType holding false and the
 * exception, and a failed SSH login is reported as AuthenticateException. Folder deletes walk the
 * tree themselves, and transfers use SSH.NET's begin/end calls so that progress and cancel can be
 * handled per chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Tallenia.Wrappers
{
    //------------
    // SFTP IO
    //------------
    class SftpWrapper : BaseWrapper
    {
        /// <summary>
        /// The pooled client borrowed by the current operation; null when none is held.
        /// </summary>
        private SftpClient _sftp;

        public SftpWrapper(ServerInfo si)
        {
            this.serverInfo = si;
        }

        /// <summary>
        /// Returns a client still held when the wrapper is collected, so the pooled connection is
        /// not lost.
        /// </summary>
        ~SftpWrapper()
        {
            if (_sftp != null)
            {
                SftpConnPool.SharedPool().ReturnClient(this.serverInfo, _sftp);
                _sftp = null;
            }
        }

        /// <summary>
        /// Borrows from the pool on first use and then reuses the same client until ReturnClient
        /// clears the field.
        /// </summary>
        protected SftpClient Client()
        {
            if (_sftp == null)
            {
                _sftp = SftpConnPool.SharedPool().GetClient(this.serverInfo);
            }
            return _sftp;
        }

        protected void ReturnClient()
        {
            if (_sftp != null)
            {
                SftpConnPool.SharedPool().ReturnClient(this.serverInfo, _sftp);
                _sftp = null;
            }
        }

        #region ------> Static Methods
        /// <summary>
        /// Works out the start folder from the settings without connecting. If the host has no
        /// slash and no path is set, it is "." (the login folder); a path such as ~/docs has its
        /// "~/" removed and is joined to the empty string; any other path is joined the same way.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            Metadata m = new Metadata();
            m.Name = this.serverInfo.DisplayName;
            if (this.serverInfo.Host.IndexOf('/') < 0
                && CommonUtil.IsEmpty(this.serverInfo.Path))
            {
                m.Path = ".";
            }
            else if(this.serverInfo.Path.StartsWith("~/"))
            {
                m.Path = PathUtil.Combine("", this.serverInfo.Path.Substring(2));
            }
            else 
            {
                m.Path = PathUtil.Combine("", this.serverInfo.Path);
            }
            m.IsDir = true;
            m.ProtocolType = ProtocolType.SFTP;
            m.ServerID = this.serverInfo.ServerID;
            return m;
        }
        #endregion

        #region ------> Get Info
        // 只获取并设置当前文件夹下的内容(文件和子文件夹)的信息
        public async override Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            // SSH.NET's listing blocks, so the whole listing runs on a pool thread, and the client
            // is returned on that same thread.
            return await Task.Run<ResultType>(()=>
            {
                try
                {
                    SftpClient conn = Client();
                    var files = conn.ListDirectory(folderMeta.Path);
                    List<Metadata> contents = new List<Metadata>(files.Count());

                    foreach (var item in files)
                    {
                        if (IsCancellationRequested)
                        {
                            return new ResultType(false);
                        }
                        if (item.Name.Equals(".") || item.Name.Equals(".."))
                        {
                            continue;
                        }
                        Metadata m = new Metadata();
                        m.Path = item.FullName;
                        m.Name = item.Name; 
                        m.IsDir = item.IsDirectory;
                        // A symbolic link may point at a folder or a file, so it is checked by
                        // listing its target below.
                        m.IsLink = item.IsSymbolicLink;
                        if (m.IsLink)
                        {
                            try
                            {
                                // If the target lists at least one entry, the link counts as a
                                // folder; an empty listing or an exception counts it as a file.
                                var itms = conn.ListDirectory(item.FullName);
                                if (itms == null || itms.Count() == 0)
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
                        // Only the write time and length are copied; CreationTime is left unset
                        // for SFTP entries.
                        m.LastModifiedTime = item.LastWriteTime;
                        m.FileSize = item.Length;
                        m.Parent = folderMeta;
                        m.ProtocolType = ProtocolType.SFTP;
                        m.ServerID = this.serverInfo.ServerID;
                        contents.Add(m);
                    }

                    return new ResultType(true, contents);
                }
                catch (SshAuthenticationException)
                {
                    return new ResultType(false, new AuthenticateException());
                }
                catch (Exception ex)
                {
                    return new ResultType(false, ex);
                }
                finally 
                {
                    ReturnClient();
                }
            });
        }
        #endregion

        #region ------> Create File/Folder
        public async override Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            return await Task.Run<ResultType>(()=>
            {
                try
                {
                    var conn = Client();
                    string serverPath = PathUtil.Combine(parentFolder.Path, newFileName);
                    // Create opens a new server file as a stream; closing it at once leaves an
                    // empty file, and the call succeeds without returning metadata.
                    conn.Create(serverPath).Close();
                    return new ResultType(true);
                }
                catch(Exception ex)
                {
                    return new ResultType(false, ex);
                }
                finally 
                {
                    ReturnClient();
                }
            });
        }

        public async override Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            return await Task.Run<ResultType>(()=>
            {
                try
                {
                    var conn = Client();
                    string serverPath = PathUtil.Combine(parentFolder.Path, newFolderName);
                    conn.CreateDirectory(serverPath);
                    // Built only after CreateDirectory returns, so a failed create returns the
                    // exception and no metadata.
                    var newFolderMeta = parentFolder.Clone() as Metadata;
                    newFolderMeta.Parent = parentFolder;
                    newFolderMeta.Name = newFolderName;
                    newFolderMeta.Path = PathUtil.Combine(parentFolder.Path, newFolderName);
                    return new ResultType(true, newFolderMeta);
                }
                catch (Exception ex)
                {
                    return new ResultType(false, ex);
                }
                finally
                {
                    ReturnClient();
                }
            });
        }
        #endregion

        #region ------> Delete Files/Folders
        /// <summary>
        /// Deletes a folder depth-first: files are removed, subfolders are handled by recursion,
        /// and the folder itself is removed last, once it is empty. On cancel it returns the result
        /// so far, which is success, and leaves the folder and any items not yet visited.
        /// </summary>
        private ResultType DeleteFolderImpl(SftpClient conn, string folderPath)
        {
            ResultType rt = new ResultType(true);
            if (IsCancellationRequested)
            {
                return rt;
            }

            // The listing is taken once, before any deletes, so removing entries does not change
            // the set being walked.
            var items = conn.ListDirectory(folderPath);
            int length = items.Count();
            for (int i = 0; i < length; i++)
            {
                var item = items.ElementAt(i);
                // Skips the self and parent entries, as well as entries with no name, so the
                // recursion never climbs back up or loops on the same folder.
                if (CommonUtil.IsEmpty(item.Name) || item.Name.Equals(".") || item.Name.Equals(".."))
                {
                    continue;
                }

                if (IsCancellationRequested)
                {
                    return rt;
                }

                string itemPath = PathUtil.Combine(folderPath, item.Name);
                if (item.IsDirectory)
                {
                    // Only a folder's recursion can yield a failed result; a failed file delete
                    // throws instead, and the exception goes up to the caller's catch.
                    rt = DeleteFolderImpl(conn, itemPath);
                }
                else
                {
                    conn.DeleteFile(itemPath);
                }
                if (!rt.Success)
                {
                    return rt;
                }
            }
            // Runs only when no cancel was seen and every entry above was removed.
            conn.DeleteDirectory(folderPath);
            return rt;
        }

        /// <summary>
        /// Deletes each listed item in order: folders through the recursive walk, files directly.
        /// It stops at the first failure or on cancel.
        /// </summary>
        public async override Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            return await Task.Run<ResultType>(()=>
            {
                try
                {
                    ResultType rt = new ResultType(true);
                    var conn = Client();
                    for (int i = 0, length = serverFileFolderList.Count; i < length; i++)
                    {
                        if (IsCancellationRequested)
                        {
                            // Breaking here still returns success, even though some items remain.
                            break;
                        }
                        if (serverFileFolderList[i].IsDir)
                        {
                            rt = DeleteFolderImpl(conn, serverFileFolderList[i].Path);
                        }
                        else 
                        {
                            conn.DeleteFile(serverFileFolderList[i].Path);
                        }

                        if (!rt.Success)
                        {
                            return rt;
                        }
                    }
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
            });
        }
        #endregion

        #region ------> Move/Rename
        public async override Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            return await Task.Run(()=>
            {
                try
                {
                    var conn = Client();
                    string to = PathUtil.Combine(toParentFolder.Path, from.Name);
                    conn.RenameFile(from.Path, to);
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
            });
        }

        public async override Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            return await Task.Run(()=>
            {
                try
                {
                    var conn = Client();
                    string toPath = PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(from.Path), to.Name);
                    conn.RenameFile(from.Path, toPath);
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
            });
        }
        #endregion

        #region ------> Upload/Download
        /// <summary>
        /// Streams the server file into a new local file while the pool thread waits on the handle,
        /// then calls EndDownloadFile, which raises any error from the transfer into the catch
        /// below.
        /// </summary>
        public async override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile,
                                                                                  Metadata localFile,
                                                                                  ProgressCallback progress)
        {
            return await Task.Run<ResultType>(()=>
            {
                try
                {
                    long total = serverFile.FileSize;
                    var c = Client();
                    // File.Create replaces any existing local file, so a failed download leaves a
                    // partial or empty file behind.
                    using (var tarStream = File.Create(localFile.Path))
                    {
                        object sftpAsyncState = new object();
                        SftpDownloadAsyncResult result = null;
                        // SSH.NET calls this with the total bytes done so far. On cancel it sets
                        // IsDownloadCanceled on the result and skips the progress report;
                        // otherwise it reports progress against the size recorded in serverFile.
                        Action<ulong> downloadCallback = done => {
                            if (IsCancellationRequested)
                            {
                                result.IsDownloadCanceled = true;
                                return;
                            }
                            if (progress != null)
                            { 
                                progress((long)done, total);
                            }
                            this.ResetCancelTimer();
                        };
                        result = c.BeginDownloadFile(serverFile.Path, tarStream, null, sftpAsyncState, downloadCallback) as SftpDownloadAsyncResult;
                        // Blocks the pool thread until the transfer ends, whether it finishes,
                        // fails or is cancelled.
                        result.AsyncWaitHandle.WaitOne();
                        c.EndDownloadFile(result);
                    }
                    // Keep the server's times, as the FTP download does, so that sync sees the copy unchanged.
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
            });
        }

        /// <summary>
        /// Reads the local file and writes it to serverFolder under its own name, reporting
        /// progress against the size read from disk, then returns metadata for the new server file.
        /// </summary>
        public async override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile,
                                                                                  Metadata serverFolder,
                                                                                  ProgressCallback progress)
        {
            return await Task.Run<ResultType>(()=>
            {
                try
                {
                    var c = Client();
                    long total = CommonUtil.GetFileSize(localFile.Path);
                    string serverPath = PathUtil.Combine(serverFolder.Path, localFile.Name);
                    using (var localStream = File.OpenRead(localFile.Path))
                    {
                        object sftpAsyncState = new object();
                        SftpUploadAsyncResult result = null;
                        Action<ulong> uploadCallback = done => {
                            if (IsCancellationRequested)
                            {
                                // Setting IsUploadCanceled asks SSH.NET to stop sending after the
                                // current chunk.
                                result.IsUploadCanceled = true;
                                return;
                            }
                            if (progress != null)
                            { 
                                progress((long)done, total);
                            }
                            this.ResetCancelTimer();
                        };
                        result = c.BeginUploadFile(localStream, serverPath, null, sftpAsyncState, uploadCallback) as SftpUploadAsyncResult;
                        result.AsyncWaitHandle.WaitOne();
                        // Raises any transfer error into the catch below, so a failed upload never
                        // reaches the metadata step.
                        c.EndUploadFile(result);
                    }
                    // Cloned from the folder like the FTP version, so only the name, path, parent
                    // and IsDir differ from the folder's values.
                    Metadata metaNew = serverFolder.Clone() as Metadata;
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
            });
        }
        #endregion

        #region ------> Stream Support
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            return new SftpStreamReader(this, metadata);
        }

        /// <summary>
        /// Ignores meta and returns the loopback URL of the local player server on its SFTP path.
        /// </summary>
        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            ResultType rt = new ResultType();
            await Task.Run(()=>
            {
                var url = string.Format("http://127.0.0.1:{0}/sftp", GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER);
                rt = new ResultType(true, url);
            });
            return rt;
        }

        /// <summary>
        /// SFTP servers make no thumbnails; they are made from the file's data instead.
        /// </summary>
        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            return Task.FromResult(new ResultType(false));
        }
        #endregion
    }
}
