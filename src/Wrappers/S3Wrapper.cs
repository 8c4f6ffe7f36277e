/*
 * Exposes S3-compatible object storage through the BaseWrapper operations: listing, creating,
 * uploading, downloading, deleting, copying, moving, renaming, presigned links and search. Paths
 * take the form /bucket/key, and SplitBucketAndKey turns them into the bucket and key each request
 * needs; folders are key prefixes, marked by empty objects whose key ends in the separator. Every
 * operation first asks s3() for a client; s3() builds credentials from the server's user name and
 * password, picks an endpoint (a saved host, a regional endpoint from the bucket's region on the
 * global AWS host, or the configured host) and keeps one AmazonS3Client in a field. When listing
 * the root returns no buckets, or a listing request fails, TryBucketList reads the host as bucket
 * plus endpoint and retries; on success it saves that host and bucket to the server record.
 * Recursive delete, copy, move and rename are built from listings, server-side copies and batched
 * deletes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Tallenia.Utils;
using Tallenia.DAO.Model;
using Amazon.Runtime;
using Tallenia.DAO;
using System.Drawing;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Uses serverInfo, the cancellation token and timer, and CancelOperation from BaseWrapper;
    /// every field below belongs to one instance except the region cache.
    /// </summary>
    class S3Wrapper : BaseWrapper
    {
        /// <summary>
        /// Region cache shared by all wrapper instances, keyed by server ID and bucket name so
        /// equal bucket names on different servers stay apart; nothing removes entries, and an
        /// empty location is stored as well.
        /// </summary>
        private static Dictionary<string, string> bucket_to_region = new Dictionary<string, string>();

        /// <summary>
        /// The client each operation uses; s3() creates it lazily and initS3Client replaces it only
        /// when the endpoint URL changes, while TryBucketList swaps it for a while and restores it.
        /// </summary>
        private AmazonS3Client _s3 = null;
        /// <summary>
        /// Rebuilt from the server's user name and password on each s3() call that gets past the
        /// reuse check; initS3Client and GetBucketRegion both read it, so it must be set before
        /// either runs.
        /// </summary>
        private Amazon.Runtime.AWSCredentials credentials = null;
        /// <summary>
        /// True only while TryBucketList runs: s3() then hands back the retry client untouched, and
        /// listing errors are rethrown instead of starting another retry.
        /// </summary>
        private bool _tryingBucketList = false;

        /// <summary>
        /// Only stores the server record; no client is built and no request is sent until the first
        /// operation calls s3().
        /// </summary>
        public S3Wrapper(ServerInfo si)
        {
            serverInfo = si;
        }

        /// <summary>
        /// Returns the client for the given path, or null when cancellation is requested or the
        /// host, access key or secret key is empty; every caller treats null as failure. Endpoint
        /// choice, in order: a host saved by TryBucketList, then for the global AWS host a regional
        /// endpoint from the bucket's region, else the configured host as is. Exceptions are logged
        /// and whatever the field holds, possibly null, is returned.
        /// </summary>
        protected async Task<AmazonS3Client> s3(Metadata meta)
        {
            // The client is built once per wrapper and then reused for every path, except on the
            // global AWS endpoint, where each bucket's region picks its own regional endpoint.
            if (_s3 != null && (_tryingBucketList || !serverInfo.Host.Equals("https://s3.amazonaws.com"))) return _s3;

            try
            {
                string host = serverInfo.Host;
                string accessKey = serverInfo.UserName;
                string secretKey = serverInfo.Password;

                if (IsCancellationRequested || CommonUtil.IsEmpty(host) || CommonUtil.IsEmpty(accessKey) || CommonUtil.IsEmpty(secretKey))
                    return null;

                // Assigned before any region lookup, because GetBucketRegion creates its own
                // client from this field.
                credentials = new BasicAWSCredentials(accessKey, secretKey);

                //a host saved by an earlier bucket list attempt takes precedence
                string savedHost = serverInfo.GetPropValue(GlobalConst.S3_HOST_LINK);
                if (CommonUtil.IsNotEmpty(savedHost))
                {
                    initS3Client(savedHost);
                    return _s3;
                }

                string region = "us-east-1";
                if (host.Equals("https://s3.amazonaws.com"))
                {
                    // The root path names no bucket to look up, so the global host is used
                    // unchanged.
                    if (CommonUtil.IsEmpty(meta.Path) || meta.Path.Equals("/"))
                    {
                        region = "us-east-1";
                    } else
                    {
                        if (CommonUtil.IsEmpty(meta.S3Region))
                        {
                            // Paths start with a slash, so element 0 of the split is empty and
                            // element 1 is the bucket: /photos/trip/a.jpg gives photos.
                            string bucket = meta.Path.Split('/')[1];
                            // Looked up only when the metadata carries no region; a found region
                            // is written back onto meta, so later calls on the same entry skip the
                            // lookup.
                            region = await GetBucketRegion(bucket);

                            if (CommonUtil.IsEmpty(region))
                            {
                                region = "us-east-1";
                            } else
                            {
                                meta.S3Region = region;
                            }
                        } else
                        {
                            region = meta.S3Region;
                        }

                        host = "https://s3." + region + ".amazonaws.com";
                    }
                } else
                {
                    Uri u = new Uri(host);
                    region = ExtractRegion(u.Host);
                    if (CommonUtil.IsEmpty(region))
                    {
                        region = "us-east-1";
                    }
                }

                initS3Client(host);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }

            return _s3;
        }

        private void initS3Client(string urlstr)
        {
            Uri dhost = new Uri(urlstr);
            var ub = new UriBuilder();
            ub.Scheme = dhost.Scheme;
            ub.Host = dhost.Host;
            ub.Port = dhost.Port;

            // A client already aimed at this endpoint is kept.
            if (_s3 != null && ub.Uri.ToString().Equals(_s3.Config.ServiceURL)) return;

            var config = new AmazonS3Config
            {
                ServiceURL = ub.Uri.ToString()
            };

            _s3 = new AmazonS3Client(credentials, config);
        }

        /// <summary>
        /// Returns capture group 1 of the first match of pattern in host, or an empty string when
        /// nothing matches. The pattern is not anchored, so the engine moves along the host until
        /// the captured label is followed by the suffix: for s3.eu-west-2.amazonaws.com it skips s3
        /// and returns eu-west-2.
        /// </summary>
        protected string ExtractRegionWithEndStringPattern(string host, string pattern)
        {
            Regex regex = new Regex(pattern);
            Match match = regex.Match(host);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return "";
        }

        /// <summary>
        /// Takes the region from the label just before one of the listed host suffixes; an empty
        /// host gives an empty string and a host with none of the suffixes gives us-east-1.
        /// </summary>
        protected string ExtractRegion(string host)
        {
            if (CommonUtil.IsEmpty(host)) return "";
            // A trailing slash would make every EndsWith test below fail, so it is cut first.
            if (host.EndsWith("/")) host = host.Substring(0, host.Length - 1);

            //endswith = .amazonaws.com wins
            if (host.EndsWith(".amazonaws.com"))
            {
                string pattern = @"([a-zA-Z0-9-]+)\.amazonaws\.com";
                return ExtractRegionWithEndStringPattern(host, pattern);
            }
            else if (host.EndsWith(".linodeobjects.com"))
            {
                string pattern = @"([a-zA-Z0-9-]+)\.linodeobjects\.com";
                return ExtractRegionWithEndStringPattern(host, pattern);
            }
            else if (host.EndsWith(".oss.aliyuncs.com"))
            {
                string pattern = @"([a-zA-Z0-9-]+)\.oss\.aliyuncs\.com";
                return ExtractRegionWithEndStringPattern(host, pattern);
            }
            else if (host.EndsWith(".scw.cloud"))
            {
                string pattern = @"([a-zA-Z0-9-]+)\.scw\.cloud";
                return ExtractRegionWithEndStringPattern(host, pattern);
            }
            else if (host.EndsWith(".myqcloud.com"))
            {
                string pattern = @"([a-zA-Z0-9-]+)\.myqcloud\.com";
                return ExtractRegionWithEndStringPattern(host, pattern);
            }

            return Amazon.RegionEndpoint.USEast1.SystemName;
        }

        /// <summary>
        /// Asks S3 for the bucket's location and returns the cached value when one is stored. A
        /// thrown lookup returns null and caches nothing, so the next call asks again; an empty
        /// location returns null, and the caller falls back to us-east-1.
        /// </summary>
        protected async Task<string> GetBucketRegion(string bucket)
        {
            string key = serverInfo.ServerID + "_" + bucket;
            if (bucket_to_region.ContainsKey(key))
            {
                return bucket_to_region[key];
            }

            CommonUtil.LogDebug("Retrieve bucket region from amazon:" + bucket);

            try
            {
                // A one-off client pinned to us-east-1, since the bucket's region is not known
                // yet; it uses the credentials field, so s3() must have set it first.
                AmazonS3Client s3 = new AmazonS3Client(credentials, RegionEndpoint.USEast1);
                GetBucketLocationRequest req = new GetBucketLocationRequest();
                req.BucketName = bucket;
                S3Region region = (await s3.GetBucketLocationAsync(req, this.CancelToken)).Location;
                // The location comes back empty for buckets in us-east-1. That is cached too, null
                // is returned, and the caller falls back to us-east-1.
                bucket_to_region[key] = region;
                if (CommonUtil.IsEmpty(region)) return null;

                return region;
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return null;
            }
        }

        /// <summary>
        /// Computes the folder browsing starts from, combining the bucket-name property with the
        /// path part of the host URL; the result is always a folder entry of this server.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            Metadata m = new Metadata();
            string bucketName = serverInfo.GetPropValue(GlobalConst.S3_BUCKET_NAME);
            string host = serverInfo.Host;
            string startPath = "";
            try
            {
                // An unparsable host leaves startPath empty, so the result falls back to the
                // bucket or the root.
                Uri u = new Uri(host);
                startPath = u.PathAndQuery;
            }
            catch
            {

            }

            // With no path in the host, a saved bucket docs gives /docs/ named docs, and no bucket
            // gives the root /.
            if (CommonUtil.IsEmpty(startPath) || startPath.Equals("/"))
            {
                if (!CommonUtil.IsEmpty(bucketName))
                {
                    m.Path = "/" + bucketName + "/";
                    m.Name = bucketName;
                }
                else
                {
                    m.Path = "/";
                    m.Name = "/";
                }
            } else
            {
                // The host's path is placed under the bucket, and the separator added after
                // Combine marks the result as a folder.
                if (!CommonUtil.IsEmpty(bucketName))
                {
                    string bucketpath = "/" + bucketName + "/";
                    bucketpath = PathUtil.Combine(bucketpath, startPath) + "/";
                    //here we use bucket as it is to discount capital problem
                    m.Path = bucketpath;
                    m.Name = PathUtil.GetLastPathComponent(startPath);
                } else
                {
                    // Without a bucket, the host's path is itself read as /bucket/key, e.g.
                    // /docs/reports becomes /docs/reports/ named by its last component.
                    if (startPath.EndsWith("/"))
                    {
                        m.Path = startPath;
                    } else
                    {
                        m.Path = startPath + "/";
                    }
                    
                    m.Name = PathUtil.GetLastPathComponent(startPath);
                }
            }
            
            m.IsDir = true;
            m.ProtocolType = ProtocolType.S3;
            m.ServerID = serverInfo.ServerID;

            return m;
        }

        /// <summary>
        /// Splits a /bucket/key path at the first separator after the leading slash: the text
        /// before it is the bucket and all that follows is the key. The key keeps any trailing
        /// separator, so a folder's key serves directly as a listing prefix or as a base for
        /// appending child names. Both entries stay empty for an empty or root path, a path without
        /// a leading slash, or one with no separator after the bucket; a bucket followed only by
        /// the separator gives an empty key.
        /// </summary>
        protected Dictionary<string, string> SplitBucketAndKey(Metadata meta)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("bucket", "");
            dict.Add("key", "");
            if (CommonUtil.IsEmpty(meta.Path) || !meta.Path.StartsWith("/") || meta.Path.Equals("/"))
            {
                return dict;
            }

            string afterRoot = meta.Path.Substring(1);

            int index = afterRoot.IndexOf(GlobalConst.URL_STRING_SEPARATOR);

            // The index must be above 0, so a path whose second character is the separator leaves
            // the bucket empty.
            if (index > 0) {
                string bucket = afterRoot.Substring(0, index);
                dict[GlobalConst.BUCKET_KEY] = bucket;
                if (index + 1 < (afterRoot.Length))
                {
                    string key = afterRoot.Substring(index + 1);
                    dict[GlobalConst.KEY_KEY] = key;
                }
            }

            return dict;
        }

        /// <summary>
        /// Turns one page of a listing into metadata: common prefixes become entries, folders when
        /// they end in the separator, then objects become files with size and modification time.
        /// Object keys ending in the separator are skipped; these are folder marker objects, such
        /// as the one CreateFolderAsync writes, including the listed folder's own marker, which
        /// matches its prefix.
        /// </summary>
        protected List<Metadata> UnpackListResponse(ListObjectsV2Response output, string bucket, Metadata parent, string region)
        {
            List<Metadata> list = new List<Metadata>();
            foreach (var obj in output.CommonPrefixes)
            {
                if (!CommonUtil.IsEmpty(obj))
                {
                    Metadata meta = new Metadata();
                    meta.ProtocolType = ProtocolType.S3;
                    meta.ServerID = serverInfo.ServerID;
                    if (obj.EndsWith(GlobalConst.URL_STRING_SEPARATOR))
                    {
                        meta.IsDir = true;
                    }
                    // Prefixes come back as full keys from the bucket root, so the entry path is
                    // the bucket followed by the prefix as is.
                    meta.Path = "/" + bucket + "/" + obj;
                    meta.Name = PathUtil.GetLastPathComponent(obj);
                    // Search passes no parent, so one is built from the entry's own path;
                    // directory listings pass the folder listed.
                    if (parent == null)
                    {
                        Metadata bparent = new Metadata();
                        bparent.IsDir = true;
                        bparent.ProtocolType = ProtocolType.S3;
                        bparent.ServerID = serverInfo.ServerID;
                        //in fact .RemoveLastPathComponent will remove ending '/' which is meta.Path
                        string bparentpath = PathUtil.RemoveLastPathComponentUnix(meta.Path);
                        bparent.Path = bparentpath + GlobalConst.URL_STRING_SEPARATOR;
                        bparent.Name = PathUtil.GetLastPathComponent(bparentpath);
                        meta.Parent = bparent;
                    }
                    else
                    {
                        meta.Parent = parent;
                    }

                    // Carrying the region lets s3() pick the regional endpoint for later calls on
                    // this entry without another location lookup.
                    meta.S3Region = region;

                    list.Add(meta);
                }
            }

            foreach (var obj in output.S3Objects)
            {
                string keyName = obj.Key;
                if (!CommonUtil.IsEmpty(keyName) && !keyName.EndsWith(GlobalConst.URL_STRING_SEPARATOR))
                {
                    Metadata meta = new Metadata();
                    meta.ProtocolType = ProtocolType.S3;
                    meta.ServerID = serverInfo.ServerID;
                    meta.IsDir = false;
                    meta.FileSize = obj.Size;
                    meta.Path = "/" + bucket + "/" + keyName;
                    meta.Name = PathUtil.GetLastPathComponent(keyName);
                    meta.LastModifiedTime = obj.LastModified;

                    if (parent == null)
                    {
                        Metadata bparent = new Metadata();
                        bparent.IsDir = true;
                        bparent.ProtocolType = ProtocolType.S3;
                        bparent.ServerID = serverInfo.ServerID;
                        string bparentpath = PathUtil.RemoveLastPathComponentUnix(meta.Path);
                        bparent.Path = bparentpath + GlobalConst.URL_STRING_SEPARATOR;
                        bparent.Name = PathUtil.GetLastPathComponent(bparentpath);
                        meta.Parent = bparent;
                    }
                    else
                    {
                        meta.Parent = parent;
                    }

                    meta.S3Region = region;

                    list.Add(meta);
                }
            }

            return list;
        }

        private async Task<ResultType> TryBucketList(Metadata folder)
        {
            // Set first so the nested ContentsOfDirectoryAsync uses the client made below and
            // rethrows failures instead of calling back in here.
            _tryingBucketList = true;
            ResultType ret = new ResultType(false);
            // The retry's client is kept only when its host is saved; otherwise the shared one comes back.
            AmazonS3Client shared = _s3;
            try
            {
                Uri u = new Uri(serverInfo.Host);
                string hst = "";
                string buc = "";

                // Splits at the first dot: the label before it is taken as the bucket and the
                // remainder as the endpoint host.
                int index = u.Host.IndexOf(".");
                if (index + 1 < u.Host.Length)
                {
                    buc = u.Host.Substring(0, index);
                    hst = u.Host.Substring(index + 1);
                    var ub = new UriBuilder();
                    ub.Scheme = u.Scheme;
                    ub.Host = hst;
                    ub.Port = u.Port;
                    hst = ub.Uri.ToString();
                }

                // A clone is listed so the caller's folder changes only when the retry finds
                // entries.
                Metadata newm = (Metadata) folder.Clone();
 
                string bucketpath = "/" + buc + "/";
                //here we use bucket as it is to discount capital problem
                newm.Path = PathUtil.Combine(bucketpath, u.PathAndQuery);
                newm.Name = PathUtil.GetLastPathComponent(bucketpath);

                initS3Client(hst);
                // Failures inside come back as a failed result, which is returned as is; an empty
                // but successful listing is also returned without saving anything.
                ret = await ContentsOfDirectoryAsync(newm);
                if (ret.Success)
                {
                    List<Metadata> list = ret.Data as List<Metadata>;
                    if (list != null && list.Count > 0)
                    {
                        shared = _s3;
                        // With the host saved, s3() uses it directly on later calls and skips
                        // region detection.
                        serverInfo.SetPropValue(GlobalConst.S3_HOST_LINK, hst);
                        serverInfo.SetPropValue(GlobalConst.S3_BUCKET_NAME, buc);
                        ServerInfoDAO infoDAO = new ServerInfoDAO();
                        infoDAO.UpdateServerInfo(serverInfo);
                        //update folder content
                        folder.Path = newm.Path;
                        folder.Name = newm.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            } finally
            {
                _tryingBucketList = false;
                _s3 = shared;
            }

            return ret;
        }

        /// <summary>
        /// Lists one folder. The root lists buckets as folders; any other path lists the bucket
        /// under the folder's key prefix, following continuation tokens until the listing is no
        /// longer truncated. A failed first request, or a bucket list with no buckets, falls back
        /// once to TryBucketList; errors on later pages go to the outer catch and fail the whole
        /// call.
        /// </summary>
        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folder)
        {
            List<Metadata> contents = new List<Metadata>();
            try
            {
                AmazonS3Client client = await this.s3(folder);
                if (client == null)
                {
                    return new ResultType(false);
                }

                if (folder.Path.Equals("/"))
                {
                    ListBucketsResponse lbresp = null;
                    try
                    {
                        // Errors are swallowed so the null response leads to the retry below,
                        // unless this call is already the retry.
                        lbresp = await client.ListBucketsAsync(this.CancelToken);
                    }
                    catch (Exception)
                    {
                        if (_tryingBucketList) throw;
                    }
                    
                    // A bucket list with no buckets is handled like a failed one and also leads to
                    // the retry.
                    if (lbresp != null && lbresp.Buckets.Count > 0)
                    {
                        foreach (var b in lbresp.Buckets)
                        {
                            if (!CommonUtil.IsEmpty(b.BucketName))
                            {
                                Metadata m = new Metadata();
                                m.ProtocolType = ProtocolType.S3;
                                m.ServerID = serverInfo.ServerID;
                                m.IsDir = true;
                                m.Name = b.BucketName;
                                m.Path = "/" + m.Name + "/";
                                contents.Add(m);
                            }
                        }
                    }
                    else if (!_tryingBucketList)
                    {
                        return await TryBucketList(folder);
                    }
                }
                else
                {
                    Dictionary<string, string> dict = SplitBucketAndKey(folder);
                    string bucket = dict[GlobalConst.BUCKET_KEY];
                    string key = dict[GlobalConst.KEY_KEY];

                    // The prefix is the folder key with its trailing separator, and the delimiter
                    // groups deeper keys into common prefixes, one per subfolder, so only direct
                    // children come back.
                    ListObjectsV2Request request = new ListObjectsV2Request();
                    request.BucketName = bucket;
                    request.Prefix = key;
                    request.Delimiter = GlobalConst.URL_STRING_SEPARATOR;

                    ListObjectsV2Response output = null;
                    try
                    {
                        output = await client.ListObjectsV2Async(request, this.CancelToken);
                    }
                    catch (Exception)
                    {
                        if (_tryingBucketList) throw;
                    }

                    if (output != null)
                    {
                        contents.AddRange(UnpackListResponse(output, bucket, folder, folder.S3Region));

                        // Each later page uses a fresh request carrying the previous
                        // NextContinuationToken; the folder's region is passed so every entry
                        // inherits it.
                        while (output.IsTruncated)
                        {
                            request = new ListObjectsV2Request();
                            request.BucketName = bucket;
                            request.Prefix = key;
                            request.Delimiter = GlobalConst.URL_STRING_SEPARATOR;
                            request.ContinuationToken = output.NextContinuationToken;

                            output = await client.ListObjectsV2Async(request, this.CancelToken);
                            contents.AddRange(UnpackListResponse(output, bucket, folder, folder.S3Region));
                        }
                    }
                    else if (!_tryingBucketList)
                    {
                        return await TryBucketList(folder);
                    }

                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, "Failed to list contents: " + ex.Message, ex);
            }

            return new ResultType(true, contents);
        }

        /// <summary>
        /// Writes a zero-byte object at the folder key plus the name; the request carries no
        /// content, so the body is empty, and an existing object under that key is replaced.
        /// </summary>
        public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                AmazonS3Client client = await this.s3(parentFolder);
                if (client == null)
                {
                    return new ResultType(false);
                }

                Dictionary<string, string> dict = SplitBucketAndKey(parentFolder);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                string key = dict[GlobalConst.KEY_KEY];

                // The folder key ends in the separator, so plain concatenation gives the child
                // key; for a bucket's root the key is empty and the name becomes the whole key.
                key = key + newFileName;

                PutObjectRequest req = new PutObjectRequest();
                req.BucketName = bucket;
                req.Key = key;

                await client.PutObjectAsync(req, this.CancelToken);

                return new ResultType(true);
            } catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }

        }

        /// <summary>
        /// Makes a folder as a zero-byte marker object whose key ends in the separator, which later
        /// delimited listings report as a common prefix.
        /// </summary>
        public override async Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            try
            {
                AmazonS3Client client = await this.s3(parentFolder);
                if (client == null)
                {
                    return new ResultType(false);
                }

                Dictionary<string, string> dict = SplitBucketAndKey(parentFolder);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                string key = dict[GlobalConst.KEY_KEY];

                key = key + newFolderName + GlobalConst.URL_STRING_SEPARATOR;

                PutObjectRequest req = new PutObjectRequest();
                req.BucketName = bucket;
                req.Key = key;
                await client.PutObjectAsync(req, this.CancelToken);

                // Only Parent, Path and Name are set on the clone; the path is built by
                // concatenation, which relies on the parent path ending in the separator.
                Metadata newf = parentFolder.Clone() as Metadata;
                newf.Parent = parentFolder;
                newf.Path = parentFolder.Path + newFolderName + GlobalConst.URL_STRING_SEPARATOR;
                newf.Name = newFolderName;

                return new ResultType(true, newf);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Streams the object into localFile.Path in 1 MiB chunks, reporting bytes written against
        /// serverFile.FileSize, then sets the file's creation and modification times from the
        /// server metadata. A cancellation between chunks leaves a partial file and returns a
        /// failed result.
        /// </summary>
        public override async Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            AmazonS3Client client = await this.s3(serverFile);
            if (client == null)
            {
                return new ResultType(false);
            }

            try
            {
                Dictionary<string, string> dict = SplitBucketAndKey(serverFile);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                string key = dict[GlobalConst.KEY_KEY];

                GetObjectRequest request = new GetObjectRequest();
                request.BucketName = bucket;
                request.Key = key;

                // The object is requested before the local file is touched, so a failed request
                // leaves any existing local file in place.
                GetObjectResponse response = await client.GetObjectAsync(request, this.CancelToken);

                // File.OpenWrite does not truncate an existing file, so without this delete a
                // shorter download would keep the old file's trailing bytes.
                if (File.Exists(localFile.Path))
                {
                    File.Delete(localFile.Path);
                }

                // The total comes from the metadata rather than the response, so progress reaches
                // the total only when that size matches the object.
                long total = serverFile.FileSize;

                int CHUNK_SIZE = 1024 * 1024;
                byte[] buffer = new byte[CHUNK_SIZE];
                int r = 0;
                long currentsize = 0;

                using (FileStream fs = File.OpenWrite(localFile.Path))
                {
                    using (Stream s = response.ResponseStream)
                    {
                        // Read returns 0 only at end of stream; cancellation is checked after each
                        // read, before that chunk is written.
                        while ((r = s.Read(buffer, 0, CHUNK_SIZE)) > 0)
                        {
                            if (this.IsCancellationRequested) break;

                            fs.Write(buffer, 0, r);
                            currentsize += r;

                            if (progress != null)
                            {
                                progress(currentsize, total);
                            }

                            this.ResetCancelTimer(); //give another (timeout) seconds
                        }
                    }
                }

                // Checked again after the streams close, so a loop ended by cancellation is
                // neither reported as success nor given timestamps.
                if (this.IsCancellationRequested) return new ResultType(false);

                if (File.Exists(localFile.Path))
                {
                    CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                }

                return new ResultType(true);
            }
            catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Uploads a local file into the folder under the same name, as one empty put for a
        /// zero-byte file and otherwise as a multipart upload read from disk part by part. Returns
        /// the new file's metadata on success; a missing local file, no client, a cancellation or
        /// an S3 error in a part gives a failed result.
        /// </summary>
        public override async Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            try
            {
                if (!File.Exists(localFile.Path))
                {
                    return new ResultType(false);
                }

                AmazonS3Client client = await this.s3(serverFolder);
                if (client == null)
                {
                    return new ResultType(false);
                }


                Dictionary<string, string> dict = SplitBucketAndKey(serverFolder);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                // The folder key already ends in the separator, so appending the name gives the
                // object key.
                string newfilekey = dict[GlobalConst.KEY_KEY] + localFile.Name;
                long total = new FileInfo(localFile.Path).Length;
                Metadata newf = serverFolder.Clone() as Metadata;
                newf.Name = localFile.Name;
                newf.Path = PathUtil.Combine(serverFolder.Path, localFile.Name);
                newf.Parent = serverFolder;
                newf.IsDir = false;

                // With total 0 the part loop below would never run and the upload would have no
                // parts, so a single empty put is used instead.
                if (total == 0)
                {
                    PutObjectRequest req = new PutObjectRequest();
                    req.BucketName = bucket;
                    req.Key = newfilekey;

                    await client.PutObjectAsync(req, this.CancelToken);

                    return new ResultType(true, newf);
                }

                InitiateMultipartUploadRequest initreq = new InitiateMultipartUploadRequest();
                initreq.BucketName = bucket;
                initreq.Key = newfilekey;

                // The upload ID ties every part, the completion and any abort to this one upload.
                InitiateMultipartUploadResponse initresponse = await client.InitiateMultipartUploadAsync(initreq, this.CancelToken);
                string uploadId = initresponse.UploadId;

                long partSize = 0;
                int partId = 1;
                int MAX_PART_SIZE = 5 * 1024 * 1024; //5m - each supposed chunk

                //an upload takes at most 10000 parts, so larger files need larger parts
                if (total >= 5L * 1024 * 1024 * 10000)
                {
                    // For a 60,000 MiB file, 62,914,560,000 bytes / 9999 gives parts of 6,292,085
                    // bytes; 9999 such parts leave 2,085 bytes, so the upload ends with part
                    // 10000. The truncated division leaves a remainder below 9999 bytes, far
                    // smaller than a part, so at most one extra part is needed.
                    MAX_PART_SIZE = (int)(total / 9999);
                }

                bool failed = false;
                long lastProgressTick = 0;
                List<PartETag> partETags = new List<PartETag>();
                long finished = 0;

                // Reports zero first so the caller sees the total before the first part finishes.
                if (progress != null) progress(0, total);

                while (finished < total)
                {
                    if (this.IsCancellationRequested)
                    {
                        failed = true;
                        break;
                    }

                    // Every part is full size except the last, which takes what is left; e.g. a 12
                    // MiB file is sent as parts of 5, 5 and 2 MiB.
                    long left = total - finished;
                    if (left > MAX_PART_SIZE)
                    {
                        partSize = MAX_PART_SIZE;
                    }
                    else
                    {
                        partSize = left;
                    }

                    try
                    {
                        UploadPartRequest partreq = new UploadPartRequest();
                        partreq.UploadId = uploadId;
                        partreq.PartSize = partSize;
                        partreq.PartNumber = partId;
                        partreq.BucketName= bucket;
                        // The SDK reads PartSize bytes from FilePath starting at FilePosition, so
                        // each part comes from disk at its own offset.
                        partreq.FilePosition = finished;
                        partreq.FilePath = localFile.Path;
                        partreq.Key = newfilekey;

                        var part = await client.UploadPartAsync(partreq, this.CancelToken);

                        // ETags are collected in part order; CompleteMultipartUpload needs every
                        // part's number and ETag to join the object.
                        partETags.Add(new PartETag(part.PartNumber, part.ETag));
                        finished += partSize;

                        if (progress != null)
                        {
                            long ctick = DateTime.Now.Ticks;
                            if (ctick - lastProgressTick > 1000)
                            {
                                lastProgressTick = ctick;

                                if (!this.IsCancellationRequested)
                                {
                                    if (progress != null) progress?.Invoke(finished, total);
                                    this.ResetCancelTimer();
                                }
                            }
                        }
                    }
                    catch (AmazonS3Exception)
                    {
                        failed = true;
                        break;
                    }

                    partId++;
                }

                if (failed)
                {
                    // Aborting asks S3 to discard the parts already stored; errors from the abort
                    // are ignored, and the result is a failure either way.
                    try
                    {
                        AbortMultipartUploadRequest abortreq = new AbortMultipartUploadRequest();
                        abortreq.BucketName = bucket;
                        abortreq.Key = newfilekey;
                        abortreq.UploadId = uploadId;

                        await client.AbortMultipartUploadAsync(abortreq, this.CancelToken);
                    }
                    catch (Exception)
                    {

                    }
                    return new ResultType(false);
                } else
                {
                    CompleteMultipartUploadRequest compreq = new CompleteMultipartUploadRequest();
                    compreq.UploadId = uploadId;
                    compreq.BucketName = bucket;
                    compreq.Key = newfilekey;
                    compreq.PartETags = partETags;

                    // Completion joins the stored parts, in the listed order, into the object at
                    // newfilekey.
                    await client.CompleteMultipartUploadAsync(compreq, this.CancelToken);
                }

                return new ResultType(true, newf);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Not offered for this storage; callers get a NotSupportedException rather than a failed
        /// result.
        /// </summary>
        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws rather than returning a reader, so S3 entries cannot be read through a content
        /// stream.
        /// </summary>
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns, as the result's data, a presigned GET link for the object that is valid for one
        /// day after the local time of the call, so the object can be fetched without credentials.
        /// The work runs on the thread pool through Task.Run.
        /// </summary>
        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    AmazonS3Client client = await this.s3(meta);
                    if (client == null)
                    {
                        return new ResultType(false);
                    }

                    Dictionary<string, string> dict = SplitBucketAndKey(meta);
                    string bucket = dict[GlobalConst.BUCKET_KEY];
                    string key = dict[GlobalConst.KEY_KEY];

                    GetPreSignedUrlRequest req = new GetPreSignedUrlRequest();
                    req.BucketName = bucket;
                    req.Key = key;
                    req.Expires = DateTime.Now.AddDays(1);
                    // The link takes the scheme of the endpoint the client talks to (http or https).
                    req.Protocol = client.Config.ServiceURL.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ? Protocol.HTTP : Protocol.HTTPS;

                    // The signature is computed locally from the client's credentials and
                    // endpoint; no request is sent to S3.
                    string url = client.GetPreSignedURL(req);

                    return new ResultType(true, url);
                }
                catch (Exception ex)
                {
                    CommonUtil.LogDebug(ex);
                    return new ResultType(false, ex);
                }
            });
        }

        /// <summary>
        /// Deletes a folder depth-first: subfolders by recursion, then this folder's files in one
        /// batch, then the folder's own marker key. Returns false on the first failure or
        /// cancellation, leaving whatever was not yet deleted in place.
        /// </summary>
        protected async Task<bool> DeleteFolder(Metadata folder)
        {
            try
            {
                if (IsCancellationRequested) return false;

                // Needs ContentsOfDirectoryAsync to return a list; a result with no list leads to
                // an exception in the loop, which the catch turns into false.
                List<Metadata> contents = (await this.ContentsOfDirectoryAsync(folder)).Data as List<Metadata>;
                List<Metadata> filesToBeDelete = new List<Metadata>();

                foreach (var m in contents)
                {
                    if (m != null)
                    {
                        string filename = m.Name;
                        // Entries named like the current or parent directory marker are skipped so
                        // recursion never revisits a folder.
                        if (!CommonUtil.IsEmpty(filename) && !filename.Equals(GlobalConst.CURRENT_DIR_ID) && !filename.Equals(GlobalConst.PARENT_DIR_ID))
                        {

                            // Breaking here still reaches DeleteFiles, which sees the cancellation
                            // and returns false, so the folder's marker is not deleted.
                            if (IsCancellationRequested) break;

                            if (m.IsDir)
                            {
                                bool s = await this.DeleteFolder(m);
                                if (!s)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                filesToBeDelete.Add(m);
                            }
                        }
                    }

                }

                if (!await DeleteFiles(filesToBeDelete))
                {
                    return false;
                }

                AmazonS3Client client = await this.s3(folder);
                if (null == client)
                {
                    return false;
                }

                Dictionary<string, string> dict = SplitBucketAndKey(folder);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                string key = dict[GlobalConst.KEY_KEY];

                // Deletes the folder key with its trailing separator; S3 reports success even when
                // no such object exists, so folders known only by prefix also finish.
                DeleteObjectRequest request = new DeleteObjectRequest();
                request.BucketName = bucket;
                request.Key = key;

                await client.DeleteObjectAsync(request, this.CancelToken);

                return true;
            } catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes in batch requests of up to 1000 keys, using the bucket of the first file for all of them,
        /// so every file must be in the same bucket.
        /// </summary>
        protected async Task<bool> DeleteFiles(List<Metadata> files)
        {
            // An empty list succeeds at once, before any client is built or cancellation checked.
            if (files.Count <= 0) return true;

            try
            {
                if (IsCancellationRequested) return false;

                AmazonS3Client client = await this.s3(files[0]);
                if (null == client)
                {
                    return false;
                }

                string bucket = SplitBucketAndKey(files[0])[GlobalConst.BUCKET_KEY];

                DeleteObjectsRequest request = new DeleteObjectsRequest();
                request.BucketName = bucket;

                // For 2,500 files, batches of 1000 go out at i = 999 and i = 1999 and the last 500
                // after the loop; with exactly 2000, the second full batch is left for the final
                // send, so no empty request is sent.
                for (int i = 0; i < files.Count; i++)
                {
                    Metadata m = files[i];
                    string key = SplitBucketAndKey(m)[GlobalConst.KEY_KEY];

                    request.AddKey(key);
                    // A request takes at most 1000 keys, so each full batch is sent on its own.
                    if (request.Objects.Count == 1000 && i + 1 < files.Count)
                    {
                        if (IsCancellationRequested) return false;
                        await client.DeleteObjectsAsync(request);
                        request = new DeleteObjectsRequest();
                        request.BucketName = bucket;
                    }
                }

                if (IsCancellationRequested) return false;

                await client.DeleteObjectsAsync(request);

                return true;
            } catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes folders one at a time as they are met and gathers plain files for one batched
        /// DeleteFiles call after the loop; cancellation or the first failed step ends the call
        /// with failure, leaving later items in place.
        /// </summary>
        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            try
            {
                List<Metadata> filesToBeDelete = new List<Metadata>();

                foreach (var m in serverFileFolderList)
                {
                    if (IsCancellationRequested) return new ResultType(false);

                    if (m.IsDir)
                    {
                        // A failed folder delete makes the whole call fail.
                        if (!await this.DeleteFolder(m)) return new ResultType(false);
                    }
                    else
                    {
                        filesToBeDelete.Add(m);
                    }
                }

                if (IsCancellationRequested) return new ResultType(false);

                if (!await DeleteFiles(filesToBeDelete))
                {
                    return new ResultType(false);
                }

                return new ResultType(true);
            } catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Copies one object on the server side, so S3 moves the bytes and none pass through this
        /// process. The client comes from the source's region. Returns false on cancellation, no
        /// client, or any error, which is logged.
        /// </summary>
        protected async Task<bool> CopyFile(Metadata fromMeta, Metadata toMeta)
        {
            if (IsCancellationRequested) return false;

            try
            {
                AmazonS3Client client = await this.s3(fromMeta);
                if (client == null)
                {
                    return false;
                }

                Dictionary<string, string> dict = SplitBucketAndKey(fromMeta);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                string key = dict[GlobalConst.KEY_KEY];

                Dictionary<string, string> odict = SplitBucketAndKey(toMeta);
                string to_bucket = odict[GlobalConst.BUCKET_KEY];
                string to_key = odict[GlobalConst.KEY_KEY];

                CopyObjectRequest request = new CopyObjectRequest();
                request.SourceBucket = bucket;
                request.SourceKey = key;
                request.DestinationBucket = to_bucket;
                request.DestinationKey = to_key;

                await client.CopyObjectAsync(request, this.CancelToken);

            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies a folder: its marker object first, then each entry from a listing of the source,
        /// files with CopyFile and subfolders by recursion. A null argument or an empty path counts
        /// as nothing to copy and returns true. Destination paths are built by appending names to
        /// toMeta.Path, which must end in the separator.
        /// </summary>
        protected async Task<bool> CopyFolder(Metadata fromMeta, Metadata toMeta)
        {
            if (fromMeta == null || toMeta == null || CommonUtil.IsEmpty(fromMeta.Path) || CommonUtil.IsEmpty(toMeta.Path))
                return true;

            if (IsCancellationRequested) return false;
            
            try
            {
                AmazonS3Client client = await this.s3(fromMeta);
                if (client == null)
                {
                    return false;
                }

                Dictionary<string, string> dict = SplitBucketAndKey(fromMeta);
                string bucket = dict[GlobalConst.BUCKET_KEY];
                string key = dict[GlobalConst.KEY_KEY];

                Dictionary<string, string> odict = SplitBucketAndKey(toMeta);
                string to_bucket = odict[GlobalConst.BUCKET_KEY];
                string to_key = odict[GlobalConst.KEY_KEY];

                CopyObjectRequest request = new CopyObjectRequest();
                request.SourceBucket = bucket;
                request.SourceKey = key;
                request.DestinationBucket = to_bucket;
                request.DestinationKey = to_key;

                // Failure is ignored, so a folder with no marker object, known only by its prefix,
                // still has its contents copied.
                try
                {
                    await client.CopyObjectAsync(request, this.CancelToken);
                }
                catch (Exception)
                {

                }
                

                List<Metadata> contents = (await this.ContentsOfDirectoryAsync(fromMeta)).Data as List<Metadata>;

                foreach (var m in contents)
                {
                    if (IsCancellationRequested) break;

                    if (m != null)
                    {
                        string filename = m.Name;
                        if (!CommonUtil.IsEmpty(filename) && !filename.Equals(GlobalConst.CURRENT_DIR_ID) && !filename.Equals(GlobalConst.PARENT_DIR_ID))
                        {
                            if (m.IsDir)
                            {
                                // Each destination starts from a clone of toMeta; only the folder
                                // flag, name and path are set here.
                                Metadata tometa = toMeta.Clone() as Metadata;
                                tometa.IsDir = true;
                                tometa.Name = m.Name;
                                tometa.Path = toMeta.Path + m.Name + GlobalConst.URL_STRING_SEPARATOR;

                                bool s = await this.CopyFolder(m, tometa);
                                if (!s)
                                {
                                    return false;
                                }
                            } else
                            {
                                Metadata tometa = toMeta.Clone() as Metadata;
                                tometa.IsDir = false;
                                tometa.Name = m.Name;
                                tometa.Path = toMeta.Path + m.Name;

                                if (!await this.CopyFile(m, tometa))
                                {
                                    return false;
                                }
                            }
                        }
                    }

                }

                return true;

            } catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }

        }

        /// <summary>
        /// Moves by copying to the target folder and then deleting the source; the delete runs only
        /// after the copy succeeded, so a failed copy leaves the source whole, while a failed
        /// delete after a good copy leaves both in place.
        /// </summary>
        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata m, Metadata toParentFolder)
        {
            try
            {
                if (IsCancellationRequested) return new ResultType(false);

                Metadata tom = toParentFolder.Clone() as Metadata;
                
                if (m.IsDir)
                {
                    // CopyFolder appends child names straight onto this path, so a folder target
                    // must end in the separator.
                    tom.Path = PathUtil.Combine(toParentFolder.Path, m.Name) + GlobalConst.URL_STRING_SEPARATOR;
                } else
                {
                    tom.Path = PathUtil.Combine(toParentFolder.Path, m.Name);
                }
                    
                tom.IsDir = m.IsDir;
                tom.Name = m.Name;

                if (m.IsDir)
                {
                    if (!await this.CopyFolder(m, tom))
                    {
                        return new ResultType(false);
                    }

                    if (!await this.DeleteFolder(m))
                    {
                        return new ResultType(false);
                    }

                } else
                {
                    if (!await this.CopyFile(m, tom))
                    {
                        return new ResultType(false);
                    }

                    List<Metadata> todelete = new List<Metadata>();
                    todelete.Add(m);

                    if (!await DeleteFiles(todelete))
                    {
                        return new ResultType(false);
                    }
                }

                return new ResultType(true);
            } catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Renames within the source's parent folder by copying and then deleting, like a move.
        /// toMeta supplies the new name and has its Path and IsDir overwritten, so the caller sees
        /// the final path on it.
        /// </summary>
        public override async Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata toMeta)
        {
            try
            {
                if (IsCancellationRequested) return new ResultType(false);

                toMeta.Path = PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(from.Path), toMeta.Name);
                toMeta.IsDir = from.IsDir;

                if (from.IsDir)
                {
                    // CopyFolder appends entry names directly to this path, so it must end in the
                    // separator.
                    if (!toMeta.Path.EndsWith(GlobalConst.URL_STRING_SEPARATOR))
                    {
                        toMeta.Path += GlobalConst.URL_STRING_SEPARATOR;
                    }

                    if (!await this.CopyFolder(from, toMeta))
                    {
                        return new ResultType(false);
                    }

                    if (!await this.DeleteFolder(from))
                    {
                        return new ResultType(false);
                    }

                }
                else
                {
                    if (!await this.CopyFile(from, toMeta))
                    {
                        return new ResultType(false);
                    }

                    List<Metadata> todelete = new List<Metadata> { from };

                    if (!await DeleteFiles(todelete))
                    {
                        return new ResultType(false);
                    }
                }

                return new ResultType(true);
            } catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Callers await it, so each page's matches are reported before the next page is fetched,
        /// and the handler's exceptions reach the caller.
        /// </summary>
        protected async Task SearchResultCallback(string keyword, List<Metadata> unpacked, 
                                                    HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            // Matching is a case-insensitive substring test on the entry name, and ignoreFolders
            // is checked against the full path; all of the page's matches go to the handler in a
            // single call.
            List<Metadata> matches = new List<Metadata>();

            string ks = keyword.ToLower();

            foreach (var m in unpacked)
            {
                if (IsCancellationRequested) return;

                if (searchHandler.ShouldCancelSearch()) return;

                if (!ignoreFolders.Contains(m.Path) && m.Name.ToLower().Contains(ks))
                {
                    matches.Add(m);
                }
            }

            if (matches.Count > 0 && searchHandler != null)
            {
                // A false answer from the handler cancels the whole wrapper operation, which ends
                // the caller's paging loop at its next check.
                if (!await searchHandler.FoundItemsAsync(matches))
                {
                    CancelOperation();
                }
            }
        }

        /// <summary>
        /// The listing has no delimiter, so every key below the prefix comes back in flat pages.
        /// Each page is filtered and reported as it arrives; each result's Parent is its own folder.
        /// </summary>
        public override async Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey,
                                                        HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            try
            {
                // Fails at once on cancellation, an empty search key or a missing handler.
                if (IsCancellationRequested || CommonUtil.IsEmpty(searchKey) || searchHandler == null) 
                {
                    return new ResultType(false);
                }

                string bucket = "";
                string key = "";
                string s3region = "";

                // A listing needs a bucket, so a search starting from the root id is refused.
                if (startFolder.Path.Equals(GlobalConst.ROOT_DIR_ID))
                {
                    return new ResultType(false);
                }

                Dictionary<string, string> dict = SplitBucketAndKey(startFolder);
                bucket = dict[GlobalConst.BUCKET_KEY];
                key = dict[GlobalConst.KEY_KEY];
                // An empty key means an empty prefix, so the whole bucket is searched.
                if (CommonUtil.IsEmpty(key))
                {
                    key = "";
                }
                s3region = startFolder.S3Region;

                AmazonS3Client client = await this.s3(startFolder);
                if (client == null)
                {
                    return new ResultType(false);
                }

                ListObjectsV2Request request = new ListObjectsV2Request();
                request.BucketName = bucket;
                request.Prefix = key;

                // With no delimiter there are no common prefixes, and folder marker keys end in
                // the separator and are skipped in UnpackListResponse, so only files can match.
                ListObjectsV2Response output = await client.ListObjectsV2Async(request, this.CancelToken);
                List<Metadata> unpacked = UnpackListResponse(output, bucket, null, s3region);
                
                await SearchResultCallback(searchKey, unpacked, ignoreFolders, searchHandler);

                // Cancellation is checked between pages, so a page already fetched is always
                // reported first.
                while (output.IsTruncated)
                {
                    if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                    {
                        break;
                    }

                    request = new ListObjectsV2Request();
                    request.BucketName = bucket;
                    request.Prefix = key;
                    request.ContinuationToken = output.NextContinuationToken;

                    output = await client.ListObjectsV2Async(request,  this.CancelToken);
                    unpacked = UnpackListResponse(output, bucket, null, s3region);

                    await SearchResultCallback(searchKey, unpacked, ignoreFolders, searchHandler);
                }

                return new ResultType(true);
            } catch (Exception ex)
            {
                return new ResultType(false, ex);
            }
            
        }

    }
}
