using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraleLix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection.Metadata;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace USNBackup
{
    /// <summary>
    /// Write-only stream over the upload endpoints: each Write sends one chunk, keyed to the
    /// server-side operation by OperationId.
    /// </summary>
    public class NarWebServerUploader : Stream
    {

        private string BaseUrl { get; set; }
        private string Bucket { get; set; }

        // an operationId is here to enable multiple uploads/downloads/async operations. simplest way is to have a stream class 
        // abstraction over webrequests.
        private string OperationId { get; set; }
        public override bool CanRead { get; }

        public override bool CanSeek { get; }

        public override bool CanWrite { get; }

        public override long Length
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }


        public override bool CanTimeout { get; } = true;

        // donot use default constructor
        public NarWebServerUploader(string _baseUrl, string _bucket, string _operationId)
        {
            // url expiry .. ignored since this is a test device
            BaseUrl = _baseUrl;
            Bucket = _bucket;
            OperationId = _operationId;


            // will throw if the call failed, implicitly if the status code wasnt right
            PrepareUpload();
        }

        /// <summary>
        /// The body length is taken from the string, not the encoded bytes; this works only while
        /// the body is ASCII, where character and byte counts are equal.
        /// </summary>
        private void PrepareUpload() 
        {

            string Url = BaseUrl + @"usn/v1/upload/prepare/?operationId=" + OperationId;
            string body = "{(empty)}";
            var httpWebRequest = WebRequest.CreateHttp(Url);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = 20000;

            // just write out a fixed backupmodeltype
            var stream = httpWebRequest.GetRequestStream();
            stream.Write(Encoding.UTF8.GetBytes(body), 0, body.Length);
            stream.Close();

            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // only used to have the system dispose resources if needed, actual response code is irrelevant
            // because we admit that only WebException is thrown.
            httpResponse.Close();
        }

        // release server stuff .
        public void TerminateFailed() 
        {
            var httpWebRequest = WebRequest.CreateHttp(BaseUrl + @"usn/v1/upload/terminate/failed/?operationId=" + OperationId);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";

            // check only for status code
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            if (httpResponse.StatusCode != HttpStatusCode.OK) 
            {
                throw new Exception("terminate upload failed, reason : response code wasnt 200 (OK)");
            }
        }

        /// <summary>
        /// The caller keeps ownership of metadataStream and closes it; it is copied from its
        /// current position to its end.
        /// </summary>
        public void TerminateSuccess(Stream metadataStream) 
        {

            var httpWebRequest = WebRequest.CreateHttp(BaseUrl + @"usn/v1/upload/terminate/success/?operationId=" + OperationId);
            httpWebRequest.Method = "POST";
            NarWebzzServer.AddBearer(httpWebRequest);

            // specify the metadata of the operation.
            var request_body_stream = httpWebRequest.GetRequestStream(); // dispose
            // now copy it over to the webrequest
            metadataStream.CopyTo(request_body_stream);
            request_body_stream.Close();

            // check only for status code
            try
            {
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("terminate upload failed, reason : response code wasnt 200 (OK)");
                }
            }
            // is there a serious error .. not intended to be fun.
            catch (WebException we) 
            {

                // The response body is read but not kept; the original exception is rethrown
                // unchanged.
                if (we.Response != null)
                {
                    StreamReader r = new StreamReader(we.Response.GetResponseStream());
                    string x = r.ReadToEnd();
                }

                throw;
            }
        }

        /// <summary>
        /// Each call makes exactly one request, so the chunk size on the server equals the count
        /// each caller passes to Write.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {

            // make request
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(BaseUrl + @"usn/v1/upload/advance/?operationId=" + OperationId);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = 60 * 1000; // request should only take 10 seconds , the rest is to serialise. 

            // The request stream is not closed before GetResponse.
            httpWebRequest.GetRequestStream().Write(buffer, offset, count);
            var response = (HttpWebResponse)httpWebRequest.GetResponse();
            response.Close();

        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }

    // implementation of stream class for downloading a file.
    public class NarWebServerDownloader : Stream
    {
        public override bool CanRead { get; }

        public override bool CanSeek { get; }

        public override bool CanWrite { get; }

        public override long Length
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                // read only stream , this should never be seen.
                throw new NotSupportedException();
            }
        }

        // used to get information about the file 
        public string FileGuid { get; set; }

        // the best effort name that was figured out earlier 
        public string RecommendedName { get; set; }

        private string BaseUrl { get; set; }
        private string Bucket { get; set; }


        // an operationId is here to enable multiple uploads/downloads/async operations. simplest way is to have a stream class 
        // abstraction over webrequests.
        private string OperationId { get; set; }

        // used to get parts correctly.
        private int LastPartNumber { get; set; }

        // used for seeking later. each download stream shall be equal to a particular chunk in the file handlers layer.
        private int TotalPartCount { get; set; }


        // send request to stop processing the stream if needed, 
        // this kills connection too.
        public override void Close()
        {
            // if request is `cancelled` , send signal to stop processing otherwise file reading will be blocked.
            var httpWebRequest = WebRequest.CreateHttp(BaseUrl + @"usn/v1/download/terminate/?operationId=" + OperationId);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";

            // check only for status code
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            if (httpResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("terminate download failed, reason : response code wasnt 200 (OK)");
            }
        }

        public override bool CanTimeout { get; } = true;

        private int RequestTimeout = 2 * 60 * 1000;
        public Task[] TaskList { get; set; } = new Task[8];
        public List<Tuple<byte[], int>> request_results { get; set; } = new List<Tuple<byte[], int>>();

        public NarWebServerDownloader(string _baseUrl, string _bucket, string _operationId, string file_name, string file_guid, int total_part_count, bool CallPrepareDownload = true)
        {
            // url expiry .. ignored since this is a test device
            BaseUrl = _baseUrl;
            Bucket = _bucket;
            OperationId = _operationId;
            RecommendedName = file_name;
            FileGuid = file_guid;
            TotalPartCount = total_part_count;

            // important to ensure backed by recursion construction of this class object works.
            LastPartNumber = 0;

            if (CallPrepareDownload)
                PrepareDownload();

        }


        private void PrepareDownload()
        {

            string Url = BaseUrl + @"usn/v1/download/prepare/?operationId=" + OperationId;
            var httpWebRequest = WebRequest.CreateHttp(Url);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";


            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // only used to have the system dispose resources if needed, actual response code is irrelevant
            // because we admit that only WebException is thrown.
            httpResponse.Close();
        }

        /// <summary>
        /// Each call fetches one whole part into buffer starting at offset, writing at most count bytes.
        /// The caller's count must be at least the part size, or the rest of the part is dropped
        /// when the response closes.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The check is skipped while LastPartNumber is 0, so the first part is always
            // requested even when TotalPartCount starts at 0, as it does for the file downloader.
            if (LastPartNumber >= TotalPartCount && LastPartNumber != 0)
            {
                return 0;
            }

            int bytes = 0;

            // make request
            var httpWebRequest = WebRequest.CreateHttp(BaseUrl + @"usn/v1/download/advance/?operationId=" + OperationId);
            NarWebzzServer.AddBearer(httpWebRequest);


            httpWebRequest.Headers.Add("part_number", LastPartNumber.ToString());
            httpWebRequest.Headers.Add("compression_type", "none"); // set compression type as none.

            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = RequestTimeout;

            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            var s = httpResponse.GetResponseStream();

            Span<byte> bb = new Span<byte>(buffer, offset, count);

            // now we can compute total part count values correctly.
            string total_part_count = httpResponse.Headers["total_part_count"];
            // The server's total_part_count replaces the constructor value after every part; a
            // missing header makes int.Parse throw.
            TotalPartCount = int.Parse(total_part_count);

            // try to read as much as required
            while (count > 0)
            {
                int read = s.Read(bb.Slice(bytes));
                                                    // add to the bytes.
                bytes += read;
                count -= read;
                if (read == 0)
                    break;

            }

            s.Close();


            // another part was read.
            LastPartNumber += 1;
            // upto caller to ensure only `count` bytes are read at a time. because some managed to reach here 
            // response 1.2 GB into contentlength.
            return bytes;
        }

        // this is a readonly implementation, disallow pushing more data to the stream.
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }


    /// <summary>
    /// Serialized as the JSON body of the prepare requests; the private fields are included only
    /// because of the [JsonProperty] attribute.
    /// </summary>
    public class NarOperationModel
    {

        [JsonProperty]
        private string bucket { get; set; }

        // this is the `path` for the set of files to be put or retrieved from the server. 
        [JsonProperty]
        private string common_path { get; set; }

        // to identify chains , both backup and base.

        [JsonProperty]
        private string chain_guid { get; set; }

        // not needed in the base case, one is not able to select a version number without knowing its base or backup at this point.
        // no functionality ensuring that.

        [JsonProperty]
        private int version_number { get; set; }




        public static string GenerateOperationModel(string _bucket, string _common_path, string _chain_guid, int _version)
        {

            NarOperationModel x = new NarOperationModel()
            {
                bucket = _bucket,
                common_path = _common_path,
                chain_guid = _chain_guid,
                version_number = _version
            };


            return JsonConvert.SerializeObject(x);

        }
    }

    public class NarWebzzServer 
    {

        public static string BearerToken { get; set; }
        /// <summary>
        /// Reads the static token on every call, so a changed token applies to all later requests,
        /// and to every instance at once.
        /// </summary>
        public static void AddBearer(HttpWebRequest req) 
        {
            req.PreAuthenticate = true;
            req.Headers.Add("Authorization", "Bearer " + BearerToken);
        }

        /// <summary>
        /// Registers the operation with the debug endpoint before the uploader's own prepare call
        /// in its constructor, so the server receives two requests for one new operation id.
        /// </summary>
        public static NarWebServerUploader CreateUploaderForTestCode(string url, string chain_guid, string common_path, string _bucket, int version)
        {


            string operation_id = Guid.NewGuid().ToString();


            // send an http request first to do the same .

            DoUploadPreOperationForTesting(url, operation_id, chain_guid, common_path, _bucket, version);


            // A new Guid is created per call, so parallel uploads do not share server state.
            return new NarWebServerUploader(url, _bucket, operation_id);


        }

        public static NarWebServerDownloader CreateDownloaderForTestCode(string url, string chain_guid, string common_path, string _bucket, int version)
        {
            string operation_id = Guid.NewGuid().ToString();


            // send an http request first to do the same .

            DoDownloadPreOperationForTesting(url, operation_id, chain_guid, common_path, _bucket, version);

            // Total part count is 0 here and is learned from the first response's header.
            return new NarWebServerDownloader(url, _bucket, operation_id, null, chain_guid, 0);


        }

        /// <summary>
        /// The server answers with a JSON array, one entry per file, each with its own operation
        /// id; the downloaders are built without their own prepare call because this request
        /// already prepared them.
        /// </summary>
        public static List<NarWebServerDownloader> CreateSQLDownloadersForTestCode(string url, string chain_guid, string common_path, string bucket, int version)
        {
            string operation_id = Guid.NewGuid().ToString(); // use the highest level in our world .


            DoSQLDownloadPreOperationForTesting(url, operation_id, chain_guid, common_path, bucket, version);

            var x = new List<NarWebServerDownloader>();

            string Url = url + @"usn/v1/download/sql/prepare/?operationId=" + operation_id;
            var httpWebRequest = WebRequest.CreateHttp(Url);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";
            // 100 seconds is also the framework default, so this setting changes nothing.
            httpWebRequest.Timeout = 100 * 1000; // the default 100 seconds was redundant as it  greatly didnt work for downloading 4gb files over https.
            // just write out a fixed backupmodeltype

            string body = NarOperationModel.GenerateOperationModel(bucket, common_path, chain_guid, version);
            var stream = httpWebRequest.GetRequestStream();
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Close();

            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            long length = httpResponse.ContentLength;
            var streamr = httpResponse.GetResponseStream();


            using (Stream s = httpResponse.GetResponseStream())
            {
                string data = new StreamReader(s, Encoding.UTF8).ReadToEnd();

                Console.WriteLine(data);

                // data should be an array of strings. now read them all.
                foreach (var i in JArray.Parse(data))
                {
                    string operation_Id = i["operation_id"].ToString(); // does this need to be consistent top level.
                    string internal_chain_guid = i["internal_chain_guid"].ToString();
                    string file_name = i["file_name"].ToString();
                    // int.Parse throws if total_part_count is missing or not numeric, and the
                    // whole list is then discarded.
                    int total_parts = int.Parse(i["total_part_count"].ToString());

                    x.Add(new NarWebServerDownloader(url, bucket, operation_Id, file_name, internal_chain_guid, total_parts, false));
                }
            }

            httpResponse.Close();


            return x;

        }

        static private void DoSQLDownloadPreOperationForTesting(string url, string operation_id, string chain_guid, string common_path, string Bucket, int version)
        {
            string Url = url + @"usn/v1/debug/download/prepare/?operationId=" + operation_id;
            string body = NarOperationModel.GenerateOperationModel(Bucket, common_path, chain_guid, version);
            var httpWebRequest = WebRequest.CreateHttp(Url);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = 10000;

            // just write out a fixed backupmodeltype
            var stream = httpWebRequest.GetRequestStream();
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Close();

            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // only used to have the system dispose resources if needed, actual response code is irrelevant
            // because we admit that only WebException is thrown.
            httpResponse.Close();
        }

        /// <summary>
        /// The endpoint path names download although this is the upload pre-step.
        /// </summary>
        static private void DoUploadPreOperationForTesting(string BaseUrl, string OperationId, string chain_guid, string common_path, string Bucket, int version)
        {
            string Url = BaseUrl + @"usn/v1/debug/download/prepare/?operationId=" + OperationId;
            string body = NarOperationModel.GenerateOperationModel(Bucket, common_path, chain_guid, version);
            var httpWebRequest = WebRequest.CreateHttp(Url);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = 20000;

            // just write out a fixed backupmodeltype
            var stream = httpWebRequest.GetRequestStream();
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Close();

            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                // only used to have the system dispose resources if needed, actual response code is irrelevant
                // because we admit that only WebException is thrown.
                httpResponse.Close();


            }
        }

        /// <summary>
        /// A 2-second timeout; a slow server makes the restore fail here with a WebException.
        /// </summary>
        static private void DoDownloadPreOperationForTesting(string BaseUrl, string OperationId, string chain_guid, string common_path, string Bucket, int version)
        {
            string Url = BaseUrl + @"usn/v1/debug/upload/prepare/?operationId=" + OperationId;
            string body = NarOperationModel.GenerateOperationModel(Bucket, common_path, chain_guid, version);
            var httpWebRequest = WebRequest.CreateHttp(Url);
            NarWebzzServer.AddBearer(httpWebRequest);

            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = 2000;

            // just write out a fixed backupmodeltype
            var stream = httpWebRequest.GetRequestStream();
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Close();

            // process request

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // only used to have the system dispose resources if needed, actual response code is irrelevant
            // because we admit that only WebException is thrown.
            httpResponse.Close();

        }

    }

    /// <summary>
    /// Adapts a downloader to RestoreStream; a Read that returns 0 marks the stream
    /// OPERATION_COMPLETE through LastError.
    /// </summary>
    public class WebRestoreStream : RestoreStream
    {

        NarWebServerDownloader internal_stream { get; set; }

        public override string ChainGuid { get; set; }

        public WebRestoreStream(NarWebServerDownloader _downloader)
        {
            // the file guid is the chain guid for now .
            this.ChainGuid = _downloader.FileGuid;
            this.internal_stream = _downloader;
        }

        public override NAR_HASH_TYPE HashType
        {
            get
            {
                return NAR_HASH_TYPE.MD5;
            }
        }

        public override string HashOfFile { get; set; }

        public override string RecommendedName
        {
            get
            {
                // only can be got during read at first. later it can be set.
                // this will change later , libusnbackup is designed to send this during restore call.
                // using mp allows me send it here.
                return internal_stream.RecommendedName;
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override Stream_Error LastError { get; set; }

        public override bool CanWrite { get { return false; } }

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanTimeout { get { return true; } } // aech read can lead to timeout if our code takes too long.
             

        public override long Length
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void Close()
        {
            internal_stream.Close();
        }

        public override void Flush()
        {
            // not really used, read only stream.
            throw new NotImplementedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {

            var x = internal_stream.Read(buffer, offset, count);

            // 0 is the only end signal; a short part with fewer bytes is still treated as data.
            if (x == 0)
                this.LastError = Stream_Error.OPERATION_COMPLETE;

            return x;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        // write not supported
    }



    public class NarWebBinaryHandler : NarCustomBinaryHandler
    {
        string url { get; set; }
        string bucket_name { get; set; }

        NarWebServerUploader internal_uploader { get; set; } = null;

        WebRestoreStream internal_downloader { get; set; } = null;


        public NarWebBinaryHandler(string _url, string _bucketName)
        {
            url = _url; bucket_name = _bucketName;
        }
        public override bool CanRead
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override bool CanSeek
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override bool CanWrite
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override long Length
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
                return internal_downloader.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            internal_uploader.Write(buffer, offset, count);
        }

        public override void StartEmitter(string backup_guid, int Version)
        {
            internal_uploader = NarWebzzServer.CreateUploaderForTestCode(url, backup_guid, NarTest.G_CommonPath, bucket_name, Version);
        }

        /// <summary>
        /// The metadata file must be complete before this call. The uploader is cleared afterwards,
        /// so a Write after this throws NullReferenceException.
        /// </summary>
        public override void EndEmitter(string metadata_path)
        {
            // all data was send to this stream, send metadata and end operation.

            var stream = File.OpenRead(metadata_path);

            internal_uploader.TerminateSuccess(stream);

            // close stream.
            stream.Close();

            // finally ending the operation requires calling the write function in the server 
            // with the metadata stream, kind of convoluted. plus we did prehash or precompress everything which was slow

            internal_uploader = null;
        }

        public override void StartRestore(string metadata_path)
        {
            BackupFile bf = Helpers.GetBackupFromPath(metadata_path);

            var x = NarWebzzServer.CreateDownloaderForTestCode(url, bf.chain_guid, NarTest.G_CommonPath, bucket_name, bf.backupVersion);
            internal_downloader = new WebRestoreStream(x);
        }

        public override void EndRestore()
        {
            this.internal_downloader.Close();
        }

        /// <summary>
        /// Streams whose ChainGuid matches no entry in InternalBackups are left out of the result,
        /// so the list can be shorter than the server's array.
        /// </summary>
        public override System.Collections.Generic.List<RestoreStream> StartSQLRestore(SQLVersion ver)
        {

            var cc = NarWebzzServer.CreateSQLDownloadersForTestCode(url, ver.RelatedChainGuid, NarTest.G_CommonPath, bucket_name, ver.Version);

            var d = new List<RestoreStream>();
            foreach (var c in cc)
            {
                var x = new WebRestoreStream(c);
                foreach (BackupFile bf in ver.InternalBackups) 
                {
                    if (x.ChainGuid == bf.ChainGuid) 
                    {
                        x.HashOfFile = bf.Hash;
                        d.Add(x);
                        break;
                    }
                }


            }
            return d;

        }

        public override System.Collections.Generic.List<RestoreStream> StartSQLRestore(string sqlMetadataPath)
        {
            SQLVersion ver = new SQLVersion(Helpers.GetSQLVersionFromPath(sqlMetadataPath));

            return StartSQLRestore(ver);
        }
    }
}
