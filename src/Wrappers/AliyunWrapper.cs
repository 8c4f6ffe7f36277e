/*
 * Connects the app's file browser to a cloud drive through the native connection library. Each
 * call into that library first runs PrepareConfig, which checks or refreshes the stored access
 * token and fills in the drive ID. The call then builds a connection from the resulting config and
 * maps the native results into ResultType and Metadata objects. Tokens, expiry and drive ID are
 * kept as properties on the ServerInfo given to the constructor, and are saved through
 * ServerInfoDAO whenever they change. When silent refresh fails, ShowLoginUI starts a shared
 * callback server, and RetrieveAccessToken exchanges the code it receives for tokens. Listed items
 * are addressed by their service IDs, which are stored in both Path and Fsid.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.NativeLib;
using Tallenia.Servers;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Tallenia.Wrappers
{
	public class AliyunWrapper : BaseWrapper
	{
		private const string openapi = "https://openapi.aliyundrive.com";
		/// <summary>
		/// Shared callback server obtained and started by ShowLoginUI; each call to that method
		/// replaces it.
		/// </summary>
		private SignCallbackServer? callbackServer = null;
		/// <summary>
		/// First sign-in code received since the last ShowLoginUI call; while it is set, further
		/// callbacks are ignored, so a code is exchanged only once.
		/// </summary>
		private string? processingCred = null;

		public AliyunWrapper(ServerInfo si)
		{
			this.serverInfo = si;
		}

		/// <summary>
		/// Builds a new native config from nativecfg on each read, so it holds only what the last
		/// PrepareConfig stored; read it only after PrepareConfig has returned true.
		/// </summary>
		private NativeLib.Config Config
		{
			get
			{
				return new NativeLib.Config(nativecfg.AccessToken, nativecfg.RefreshToken(),
				nativecfg.ExpireTime(), nativecfg.DriveID);
			}
		}

		/// <summary>
		/// Makes the stored token usable, then loads the token, refresh token, expiry and drive ID
		/// from serverInfo into nativecfg. The properties are read after CheckAndUpdateAccessToken
		/// so that any refreshed values it saved are picked up. Returns false when the token cannot
		/// be refreshed, or when no drive ID is stored and none can be fetched.
		/// </summary>
		private bool PrepareConfig()
		{
			if (!CheckAndUpdateAccessToken(serverInfo))
			{
				return false;
			}
			ServerInfo si = this.serverInfo;
			string access_token = si.GetPropValue("ALIYUN_ACCESS_TOKEN") ?? "";
			string refresh_token = si.GetPropValue("ALIYUN_REFRESH_TOKEN") ?? "";
			double expire_time = si.GetLongPropValue("ALIYUN_ACCESS_EXPIRE");
			string drive_id = si.GetPropValue("ALIYUN_DRIVE_ID");
			// A drive ID left empty after sign-in is fetched and saved here, so later calls skip
			// the fetch.
			if (CommonUtil.IsEmpty(drive_id))
			{
				// The expiry is truncated to int for the native call; for example, 1700000000.9
				// becomes 1700000000.
				string? defaultDriveId = Conn.AliyunFetchDefaultDriveId(refresh_token, access_token, (int)expire_time).StringValue;
				if (CommonUtil.IsNotEmpty(defaultDriveId))
				{
					drive_id = defaultDriveId;
					serverInfo.SetPropValue("ALIYUN_DRIVE_ID", defaultDriveId);
					ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
					// The second argument is true while ServerID is still empty.
					serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
				}
				else
				{
					//no drive id
					return false;
				}
			}
			this.nativecfg = new Tallenia.NativeLib.Config(
				access_token, refresh_token, expire_time, drive_id
			);
			return true;
		}

		/// <summary>
		/// Checks the and update access token.
		/// </summary>
		/// <returns><c>true</c>, if and update access token was checked, <c>false</c> otherwise.</returns>
		/// <param name="si">Si.</param>
		private bool CheckAndUpdateAccessToken(ServerInfo si)
		{
			string access_token = si.GetPropValue("ALIYUN_ACCESS_TOKEN") ?? "";
			string refresh_token = si.GetPropValue("ALIYUN_REFRESH_TOKEN") ?? "";
			double expire_time = si.GetLongPropValue("ALIYUN_ACCESS_EXPIRE");
			// Without a refresh token nothing can be renewed, so the check fails at once and the
			// login UI is not shown.
			if (CommonUtil.IsEmpty(refresh_token))
			{
				return false;
			};
			// Asks the native library to check the expiry and refresh the token if needed. A null
			// config, or one without an access token, counts as failure and opens the login UI
			// with no callback handler.
			NativeLib.Config? config = Tallenia.NativeLib.Conn.AliyunCheckTokenExpireAndRefresh(refresh_token, access_token, (int)expire_time);
			if (config == null || CommonUtil.IsEmpty(config.AccessToken))
			{
				CommonUtil.LogDebug("failed to silient refresh, need use UI login");
				ShowLoginUI(null);
				return false;
			}
			// Saves only when the expiry moved by more than 1.0. With a stored value of 5000, a
			// returned 5000.4 skips the save, while a returned 12200 stores the new token pair and
			// expiry and starts a background sync.
			if (Math.Abs(config.ExpireTime() - expire_time) > 1.0)
			{
				serverInfo.SetPropValue("ALIYUN_ACCESS_TOKEN", config.AccessToken);
				serverInfo.SetPropValue("ALIYUN_REFRESH_TOKEN", config.RefreshToken());
				serverInfo.SetPropValue("ALIYUN_ACCESS_EXPIRE", config.ExpireTime().ToString());
				ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
				serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));

				// The sync runs off the calling thread, and any exception it throws is swallowed,
				// so a failed sync never fails the token check.
				ThreadUtil.RunOnBackgroundThread(async delegate
				{
					try
					{
						await Services.SyncConnectionService.RunSync();
					}
					catch { }
				});
			}
			return true;
		}

		/// <summary>
		/// Reports the outcome of a sign-in; every call in this class passes null for the session.
		/// </summary>
		public delegate void AliyunSessionUpdateDelegate(bool succ, AliyunOAuth2Session? session);

		/// <summary>
		/// Plain holder of OAuth2 fields with no behaviour; the constructor leaves every field at
		/// its default.
		/// </summary>
		public class AliyunOAuth2Session
		{
			public string? ClientID;
			public string? ClientSecret;
			public string? AccessToken;
			public string? RefreshToken;
			public double ExpireTime;
			public string? DisplayUserName; //email or nick name

			public AliyunOAuth2Session()
			{
			}
		}

		/// <summary>
		/// Starts the shared sign-in callback server and returns at once; the outcome arrives later
		/// through callbackHandler, if one is given. Errors while starting are shown to the user
		/// rather than thrown.
		/// </summary>
		public void ShowLoginUI(AliyunSessionUpdateDelegate? callbackHandler)
		{
			try
			{
				// Clearing the guard lets the next received code be processed, even if an earlier
				// login already consumed one.
				processingCred = null;
				callbackServer = Servers.SignCallbackServer.SharedCallbackServer(Servers.SignCallbackServer.ServerType.Aliyun,
					Servers.SignCallbackServer.SignType.SignIn, async delegate (string cred)
					{
						await Task.Run(delegate
						{
							try
							{
								// Only the first code is exchanged; later ones are dropped until
								// ShowLoginUI runs again.
								if (processingCred != null)
								{
									return;
								}
								// An empty code is reported to the handler as failure and does not
								// set the guard, so a later non-empty code is still accepted.
								if (CommonUtil.IsEmpty(cred))
								{
									if (callbackHandler != null)
									{
										callbackHandler(false, null);
									}
									return;
								}
								this.processingCred = cred;
								//get token
								this.RetrieveAccessToken(cred, callbackHandler);
							}
							catch (Exception e)
							{
								string errMsg = e.Message;
								// Shows the inner exception's message when it is non-blank,
								// otherwise the outer one.
								if (e.InnerException != null && !string.IsNullOrWhiteSpace(e.InnerException.Message))
								{
									errMsg = e.InnerException.Message;
								}
								CommonUtil.ShowError(errMsg);
							}
						});
					});
				callbackServer.StartServer();
			}
			catch (Exception e)
			{
				CommonUtil.ShowError(e.Message);
			}
		}

		/// <summary>
		/// Exchanges a sign-in code for tokens, stores them on serverInfo together with the user
		/// name and default drive ID, saves it, and starts a sync. Success needs a non-empty access
		/// token and an expiry above zero; anything else, or any exception, is reported to the
		/// handler as failure.
		/// </summary>
		private void RetrieveAccessToken(string authCode, AliyunSessionUpdateDelegate? callbackHandler)
		{
			try
			{
				NativeLib.Config? config = Tallenia.NativeLib.Conn.AliyunFetchTokenByCode(authCode);
				if (config == null)
				{
					return;
				}
				if (CommonUtil.IsNotEmpty(config.AccessToken) && config.ExpireTime() > 0)
				{
					serverInfo.SetPropValue("ALIYUN_ACCESS_TOKEN", config.AccessToken);
					serverInfo.SetPropValue("ALIYUN_REFRESH_TOKEN", config.RefreshToken());
					serverInfo.SetPropValue("ALIYUN_ACCESS_EXPIRE", config.ExpireTime().ToString());
					//fetch name
					string? userName = Conn.AliyunFetchUserName(config.AccessToken).StringValue;
					// Falls back to a localized default name when the user name lookup returns
					// nothing.
					if (CommonUtil.IsNotEmpty(userName))
					{
						serverInfo.DisplayName = userName;
					}
					else
					{
						serverInfo.DisplayName = LocalizationUtil.GetString("newserver_aliyundrive");
					}
					// The drive ID is stored even when it comes back empty; PrepareConfig then
					// fetches it again on the next call.
					string? rootDriveId = Conn.AliyunFetchDefaultDriveId(config.RefreshToken(), config.AccessToken, (int)config.ExpireTime()).StringValue;
					serverInfo.SetPropValue("ALIYUN_DRIVE_ID", rootDriveId);
					ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
					serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
					
					ThreadUtil.RunOnBackgroundThread(async delegate
					{
						try
						{
							await Services.SyncConnectionService.RunSync();
						}
						catch { }
					});
					// The handler runs after the sync is queued, not after it finishes.
					if (callbackHandler != null)
					{
						callbackHandler(true, null);
					}
				}
				else
				{
					if (callbackHandler != null)
					{
						callbackHandler(false, null);
					}
				}
			}
			catch (Exception e)
			{
				CommonUtil.LogDebug(e);
				if (callbackHandler != null)
				{
					callbackHandler(false, null);
				}
			}
		}

		/// <summary>
		/// The root uses the literal ID "root" as both Path and Fsid, and ContentsOfDirectoryAsync
		/// passes that value as the folder ID.
		/// </summary>
		public override Metadata GetRootFolderMetadata()
		{
			Metadata? result = new Metadata()
			{
				Name = serverInfo.DisplayName,
				Path = "root",
				Fsid = "root",
				IsDir = true,
				ProtocolType = ProtocolType.Aliyun,
				ServerID = serverInfo.ServerID,
			};
			result.SharedDriveID = serverInfo.GetPropValue("ALIYUN_DRIVE_ID");
			return result;
		}

		/// <summary>
		/// Lists a folder by its Fsid on the thread pool; the lambda writes its outcome into rt,
		/// which is returned after the await.
		/// </summary>
		public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
		{
			ResultType rt = new ResultType();
			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					Tallenia.NativeLib.Result result = c.ListDir(folderMeta.Fsid);
					if (result.IsError)
					{
						rt = new ResultType(false, new Exception(result.ErrorMessage));
					}
					else
					{
						// The capacity is the native count, which can be larger than the final
						// count once "." and ".." are skipped.
						List<Metadata> resultList = new List<Metadata>(result.FileMetaArrayValueLength);
						if (!result.IsError)
						{
							for (int i = 0; i < result.FileMetaArrayValueLength; i++)
							{
								FileMeta fileMeta = result.GetFileMetaAt(i);
								if (fileMeta.Name.Equals(".") || fileMeta.Name.Equals(".."))
								{
									continue;
								}
								Metadata m = new Metadata();
								m.Name = fileMeta.Name;
								// Creation and modification ticks are Unix timestamps, converted
								// by CommonUtil.
								m.CreationTime = CommonUtil.ConvertFromUnixTimestamp(fileMeta.CreationTick);
								m.LastModifiedTime = CommonUtil.ConvertFromUnixTimestamp(fileMeta.ModificationTick);
								m.IsDir = fileMeta.IsDir;
								m.FileSize = fileMeta.FileSize;
								m.Parent = folderMeta;
								m.ProtocolType = ProtocolType.Aliyun;
								m.ServerID = serverInfo.ServerID;
								// Path also gets the FSID, so moves, renames and uploads, which
								// build their targets from Path, work from service IDs.
								m.Path = fileMeta.FSID;
								m.ThumbLink = fileMeta.ThumbLink;
								m.Fsid = fileMeta.FSID;
								m.IsHidden = fileMeta.IsHidden;
								resultList.Add(m);
							}
						}
						rt = new ResultType(true, resultList);
					}
				}
				catch (Exception e)
				{
					rt = new ResultType(false, e);
				}
			});
			return rt;
		}

		/// <summary>
		/// Creates an empty file in the local cache at the path CachePath gives for the new name,
		/// uploads it into parentFolder, then deletes the cache copy.
		/// </summary>
		public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, String newFileName)
		{
			try
			{
				Metadata localFile = new Metadata();
				localFile.Parent = parentFolder;
				localFile.Path = PathUtil.Combine(parentFolder.Path, newFileName);
				localFile.Name = newFileName;
				localFile.ServerID = serverInfo.ServerID;
				String cp = CacheUtil.CachePath(localFile, false);
				localFile.Path = cp;
				// Any older cache file is removed first, so the file that is uploaded is empty.
				CommonUtil.DeleteFileQuietly(cp);
				System.IO.File.Create(cp).Close();
				// The blank file is made only if the upload succeeds; its result is returned.
				ResultType rt = await UploadLocalFileToServerFolderAsync(localFile, parentFolder, null);
				// The cache copy is deleted whatever the upload's result.
				CommonUtil.DeleteFileQuietly(cp);
				return rt;
			}
			catch (Exception e)
			{
				CommonUtil.LogDebug(e);
				return new ResultType(false, e);
			}
		}

		/// <summary>
		/// Asks the service to create newFolderName under the parent's ID. Returns metadata copied
		/// from the parent and renamed to the new folder, whose Path and Fsid become the ID the
		/// service returns.
		/// </summary>
		public override async Task<ResultType> CreateFolderAsync(Metadata parentFolder, String newFolderName)
		{
			ResultType rt = new ResultType();
			Metadata newFolderMeta = parentFolder.Clone() as Metadata; // serverFolder;
			newFolderMeta.Parent = parentFolder;
			newFolderMeta.Name = newFolderName;
			newFolderMeta.Path = PathUtil.Combine(parentFolder.Fsid, newFolderName);
			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					Tallenia.NativeLib.Result result = c.CreateRemoteFolder(newFolderMeta.Path);
					// An empty returned ID counts as failure, just like an error.
					if (result.IsError || CommonUtil.IsEmpty(result.StringValue))
					{
						throw new GenericException(result.ErrorMessage);
					}
					newFolderMeta.Path = newFolderMeta.Fsid = result.StringValue;
					rt = new ResultType(true, newFolderMeta);
				}
				catch (Exception e)
				{
					// On failure the metadata is still returned, holding the requested path rather
					// than an ID.
					rt = new ResultType(false, newFolderMeta, e);
				}
			});
			return rt;
		}

		/// <summary>
		/// Deletes each item by its Fsid in list order, choosing the folder or file call by IsDir.
		/// It stops at the first error and leaves earlier deletions in place; an empty list
		/// succeeds without any native call.
		/// </summary>
		public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
		{
			ResultType rt = new ResultType();
			if (!PrepareConfig())
			{
				return new ResultType(false);
			};
			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					Tallenia.NativeLib.Result result = null;
					for (int i = 0; i < serverFileFolderList.Count; i++)
					{
						if (serverFileFolderList[i].IsDir)
						{
							result = c.DeleteRemoteFolder(serverFileFolderList[i].Fsid);
						}
						else
						{
							result = c.DeleteRemoteFile(serverFileFolderList[i].Fsid);
						}
						if (result.IsError)
						{
							rt = new ResultType(false, new GenericException(result.ErrorMessage));
							return;
						}
					}
					rt = new ResultType(true);
				}
				catch (Exception e)
				{
					rt = new ResultType(false, e);
				}
			});
			return rt;
		}

        /// <summary>
        /// Downloads into localFile.Path on the thread pool while reporting progress and honouring
        /// cancellation, then sets the local file's times to the server's.
        /// </summary>
        public override async Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback? progress)
        {
            ResultType rt = new ResultType();
            await Task.Run(delegate
            {
                try
                {
                    if (!PrepareConfig())
                    {
                        rt = new ResultType(false);
                        return;
                    }
                    Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
                    // Returning false from the progress callback asks the native side to stop;
                    // each progress report also resets the cancel timer.
                    Tallenia.NativeLib.Result result = c.DownloadFileToLocal(serverFile.Fsid, localFile.Path, (ulong)serverFile.FileSize, delegate (long finish, long total)
                    {
                        if(IsCancellationRequested)
                        {
                            return false;
                        }
                        progress?.Invoke(finish, total);
                        ResetCancelTimer();
                        return true;
                    });

                    if (result.IsError)
                    {
                        rt = new ResultType(false, new GenericException(result.ErrorMessage));
                    }
                    else
                    {
                        // Cancellation is checked again because a transfer stopped by the callback
                        // can come back without an error; such a transfer is then reported as
                        // failure with no exception.
                        if (IsCancellationRequested)
                        {
                            rt = new ResultType(false);
                        }
                        else
                        {
                            CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                            rt = new ResultType(true);
                        }
                    }
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Moves an item by combining the destination folder's Path with the item's own name, so
        /// the item keeps its name.
        /// </summary>
        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
		{
			ResultType rt = new ResultType();
			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					string to = PathUtil.Combine(toParentFolder.Path, from.Name);
					Tallenia.NativeLib.Result result = c.MoveRemoteItem(from.Path, to);
					if (result.IsError)
					{
						rt = new ResultType(false, new GenericException(result.ErrorMessage));
						return;
					}
					rt = new ResultType(true);
				}
				catch (Exception e)
				{
					rt = new ResultType(false, e);
				}
			});
			return rt;
		}

		/// <summary>
		/// Renames through the same native move call, keeping the parent and replacing the name;
		/// from.Parent must be set.
		/// </summary>
		public override async Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
		{
			ResultType rt = new ResultType();
			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					string newPath = PathUtil.Combine(from.Parent.Path, to.Name);
					Tallenia.NativeLib.Result result = c.MoveRemoteItem(from.Path, newPath);
					if (result.IsError)
					{
						rt = new ResultType(false, new GenericException(result.ErrorMessage));
						return;
					}
					rt = new ResultType(true);
				}
				catch (Exception e)
				{
					rt = new ResultType(false, e);
				}
			});
			return rt;
		}

		/// <summary>
		/// Uploads a local file into serverFolder.Path under the local file's name, with the same
		/// progress and cancellation handling as downloads. On success it returns metadata copied
		/// from the folder and turned into a file entry, whose Path and Fsid are the ID the service
		/// returns.
		/// </summary>
		public override async Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback? progress)
		{
			ResultType rt = new ResultType();

			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					// A missing local file fails before any connection is made, with its path in
					// the message.
					if (!File.Exists(localFile.Path))
					{
						rt = new ResultType(false, new GenericException("File Not Exist:" + localFile.Path));
						return;
					}
					long fileSize = new System.IO.FileInfo(localFile.Path).Length;
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					string targetPath = PathUtil.Combine(serverFolder.Path, localFile.Name);
					Tallenia.NativeLib.Result result = c.UploadFileFromLocal(targetPath, localFile.Path, delegate (long finish, long total)
					{
						if (IsCancellationRequested)
						{
							return false;
						}
						progress?.Invoke(finish, total);
						ResetCancelTimer();
						return true;
					});
					if (result.IsError)
					{
						rt = new ResultType(false, new GenericException(result.ErrorMessage));
					}
					else
					{
						if (IsCancellationRequested)
						{
							rt = new ResultType(false);
						}
						else
						{
							Metadata newFile = serverFolder.Clone() as Metadata;
							newFile.Name = localFile.Name;
							newFile.Path = newFile.Fsid = result.StringValue;
							newFile.Parent = serverFolder;
							newFile.IsDir = false;
							rt = new ResultType(true, newFile);
						}
					}
				}
				catch (Exception e)
				{
					rt = new ResultType(false, e);
				}
			});
			return rt;
		}

		/// <summary>
		/// Makes one search from the root, not a recursive walk, and ignoreFolders is not used.
		/// Found items are reported through the handler; the returned ResultType tells whether the
		/// search ran.
		/// </summary>
		public override async Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, String searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
		{
			// Collects the filtered hits and hands them to searchHandler after the pool task ends;
			// on failure the list is empty, but the handler is still called.
			List<Metadata> metadatas = new List<Metadata>();
			ResultType rt = await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						return new ResultType(false);
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					Tallenia.NativeLib.Result result = c.SearchDir("/", searchKey);
					if (result.IsError)
					{
						return new ResultType(false, new Exception(result.ErrorMessage));
					}
					if (!result.IsError)
					{
						for (int i = 0; i < result.FileMetaArrayValueLength; i++)
						{
							FileMeta fileMeta = result.GetFileMetaAt(i);
							if (fileMeta.Name.Equals(".") || fileMeta.Name.Equals(".."))
							{
								continue;
							}
							Metadata m = new Metadata();
							m.Name = fileMeta.Name;
							m.CreationTime = CommonUtil.ConvertFromUnixTimestamp(fileMeta.CreationTick);
							m.LastModifiedTime = CommonUtil.ConvertFromUnixTimestamp(fileMeta.ModificationTick);
							m.IsDir = fileMeta.IsDir;
							m.FileSize = fileMeta.FileSize;
							m.ProtocolType = ProtocolType.Aliyun;
							m.ServerID = serverInfo.ServerID;
							m.Path = fileMeta.FSID;
							m.ThumbLink = fileMeta.ThumbLink;
							m.Fsid = fileMeta.FSID;
							m.IsHidden = fileMeta.IsHidden;
							// A null from FilterMetadata drops the item; otherwise the returned
							// object is the one kept. Unlike listed items, hits get no Parent.
							m = searchHandler.FilterMetadata(m);
							if (m != null)
							{
								metadatas.Add(m);
							}
						}
					}
					return new ResultType(true);
				}
				catch (Exception e)
				{
					return new ResultType(false, e);
				}
			});
			await searchHandler.FoundItemsAsync(metadatas);
			return rt;
		}

		/// <summary>
		/// Asks the native library for a streamable playlist for meta.Path, using the audio form
		/// when the file name is an audio type. A null or empty string counts as failure, and on
		/// success the string is the result.
		/// </summary>
		public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
		{
			ResultType rt = new ResultType();
			await Task.Run(delegate
			{
				try
				{
					if (!PrepareConfig())
					{
						rt = new ResultType(false);
						return;
					}
					Tallenia.NativeLib.Conn c = new Tallenia.NativeLib.Conn(Tallenia.NativeLib.Protocol.ALIYUN, Config);
					bool isAudio = FileTypeUtil.IsAudio(meta.Name);
					Tallenia.NativeLib.Result result = c.LoadStreamblePlayList(meta.Path, isAudio);
					if (result.IsError || result.StringValue == null || result.StringValue.Length <= 0)
					{
						rt = new ResultType(false, new GenericException(result.ErrorMessage));
						return;
					}
					rt = new ResultType(true, result.StringValue);
				}
				catch (Exception e)
				{
					rt = new ResultType(false, e);
				}
			});
			return rt;
		}

		/// <summary>
		/// Not used: files are streamed from the link LoadStreamableURLForFileAsync gives.
		/// </summary>
		public override IContentStreamReader GetContentStreamReader(Metadata metadata)
		{
			return null;
		}

		/// <summary>
		/// Fails at once when no thumbnail link is set; otherwise downloads the link straight to
		/// saveToPath.
		/// </summary>
		public override async Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
		{
            if (string.IsNullOrWhiteSpace(serverFile.ThumbLink))
            {
                return new ResultType(false);
            }
            WebClient client = new WebClient();
            await client.DownloadFileTaskAsync(new Uri(serverFile.ThumbLink), saveToPath);
			return new ResultType(true);
		}
	}
}
