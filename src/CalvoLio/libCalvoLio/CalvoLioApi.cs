/*
 * Maps each operation of the CalvoLio service onto an HTTP request and a typed result. For each
 * call, CalvoLioApi builds the method name and an alternating list of parameter names and values,
 * then hands them to JsonTransport. JsonTransport appends everything to the query string, posts
 * the file bytes for an upload and parses the JSON answer. It throws CalvoLioApiException when
 * stat is not "ok" and otherwise maps the answer onto the requested Result class. List calls go
 * through List, the one place that turns a service error into a null result.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace CalvoLio.libCalvoLio
{
    /// <summary>
    /// One method per call of the CalvoLio service. A failed call throws CalvoLioApiException; a
    /// list call whose set is empty (code 15) returns null.
    /// </summary>
    public class CalvoLioApi
    {
        /// <summary>
        /// Public so callers can set apiKey, userAgent or url before any call; every method of this
        /// class sends through this one instance.
        /// </summary>
        public JsonTransport json = new JsonTransport();

        /// <summary>
        /// Only error code 15, the empty-set answer, becomes null. Any other service error
        /// propagates, and the when filter leaves it uncaught rather than rethrown.
        /// </summary>
        private T List<T>(string method, params object[] arguments) where T : ResultBaseClass
        {
            try
            {
                return json.Call<T>(method, null, arguments);
            }
            catch (CalvoLioApiException e) when (e.Code == 15)
            {
                return null;
            }
        }

        public ResultLoginAnonymously LoginAnonymously()
        {
            return json.Call<ResultLoginAnonymously>("login.anonymously", null);
        }
        public ResultLoginWithPassword LoginWithPassword(string emailAddress, string password)
        {
            return json.Call<ResultLoginWithPassword>("login.withPassword", null, "EmailAddress", emailAddress, "Password", password);
        }
        public ResultLoginWithHash LoginWithHash(int userID, string passwordHash)
        {
            return json.Call<ResultLoginWithHash>("login.withHash", null, "UserID", userID, "PasswordHash", passwordHash);
        }
        public ResultLogout Logout(string sessionID)
        {
            return json.Call<ResultLogout>("users.logout", null, "SessionID", sessionID);
        }
        public ResultGetTree GetTree(string sessionID, bool includeAlbumDetails)
        {
            // includeAlbumDetails is sent as Heavy=True or Heavy=False.
            return json.Call<ResultGetTree>("users.getTree", null, "SessionID", sessionID, "Heavy", includeAlbumDetails);
        }
        public ResultGetTransferStats getTransferStats(string sessionID, int month, int year)
        {
            return json.Call<ResultGetTransferStats>("users.getTransferStats", null, "SessionID", sessionID, "Month", month, "Year", year);
        }

        public ResultAlbumsGet AlbumsGet(string sessionID)
        {
            return List<ResultAlbumsGet>("albums.get", "SessionID", sessionID);
        }
        public ResultAlbumsGetInfo AlbumsGetInfo(string sessionID, int albumID)
        {
            return json.Call<ResultAlbumsGetInfo>("albums.getInfo", null, "SessionID", sessionID, "AlbumID", albumID);
        }
        public ResultAlbumsChangeSettings AlbumsChangeSettings(string sessionID, int albumID, NameValueCollection options)
        {
            // The options collection, such as Album.getChangedOptions(), is appended after
            // SessionID and AlbumID, one query pair per name.
            return json.Call<ResultAlbumsChangeSettings>("albums.changeSettings", options, "SessionID", sessionID, "AlbumID", albumID);
        }
        public ResultAlbumsCreate AlbumsCreate(string sessionID, string title, int categoryID, NameValueCollection attributes)
        {
            // The attributes collection is appended the same way, after SessionID, Title and
            // CategoryID.
            return json.Call<ResultAlbumsCreate>("albums.create", attributes, "SessionID", sessionID, "Title", title, "CategoryID", categoryID);
        }
        public ResultAlbumsResort AlbumsResort(string sessionID, int albumID, string sortBy, string direction)
        {
            return json.Call<ResultAlbumsResort>("albums.resort", null, "SessionID", sessionID, "AlbumID", albumID, "By", sortBy, "Direction", direction);
        }
        public ResultAlbumsDelete AlbumsDelete(string sessionID, int albumID)
        {
            return json.Call<ResultAlbumsDelete>("albums.delete", null, "SessionID", sessionID, "AlbumID", albumID);
        }
        public ResultAlbumsGetStats AlbumsGetStats(string sessionID, int albumID, int month, int year)
        {
            // Sends Heavy=False, the case in which AlbumStats leaves Images null.
            return AlbumsGetStats(sessionID, albumID, month, year, false);
        }
        public ResultAlbumsGetStats AlbumsGetStats(string sessionID, int albumID, int month, int year, bool includeImages)
        {
            return json.Call<ResultAlbumsGetStats>("albums.getStats", null, "SessionID", sessionID, "AlbumID", albumID, "Month", month, "Year", year, "Heavy", includeImages);
        }

        public ResultImagesGet ImagesGet(string sessionID, int albumID)
        {
            // Defaults Heavy to False.
            return ImagesGet(sessionID, albumID, false);
        }
        public ResultImagesGet ImagesGet(string sessionID, int albumID, bool includeCommon)
        {
            // An album with no images yields null through code 15, so callers check the result
            // before indexing Images.
            return List<ResultImagesGet>("images.get", "SessionID", sessionID, "AlbumID", albumID, "Heavy", includeCommon);
        }
        public ResultImagesGetInfo ImagesGetInfo(string sessionID, int imageID)
        {
            return json.Call<ResultImagesGetInfo>("images.getInfo", null, "SessionID", sessionID, "ImageID", imageID);
        }
        public ResultImagesGetURLs ImagesGetURLs(string sessionID, int imageID)
        {
            return json.Call<ResultImagesGetURLs>("images.getURLs", null, "SessionID", sessionID, "ImageID", imageID);
        }
        public ResultImagesGetEXIF ImagesGetEXIF(string sessionID, int imageID)
        {
            return json.Call<ResultImagesGetEXIF>("images.getEXIF", null, "SessionID", sessionID, "ImageID", imageID);
        }
        public ResultImagesChangeSettings ImagesChangeSettings(string sessionID, int imageID, string caption, string keywords)
        {
            // A null caption or keywords is left out of the query, since the transport skips null
            // values.
            return json.Call<ResultImagesChangeSettings>("images.changeSettings", null, "SessionID", sessionID, "ImageID", imageID, "Caption", caption, "Keywords", keywords);
        }
        public ResultImagesChangePosition ImagesChangePosition(string sessionID, int imageID, int position)
        {
            return json.Call<ResultImagesChangePosition>("images.changePosition", null, "SessionID", sessionID, "ImageID", imageID, "Position", position);
        }
        public ResultImagesUpload ImagesUpload(string sessionID, int albumID, string filepath)
        {
            // Reads the whole file into memory and posts it as the body. Only the name part of the
            // path is sent, so C:\pics\a.jpg goes as FileName=a.jpg.
            return json.Upload<ResultImagesUpload>("images.upload", File.ReadAllBytes(filepath), "SessionID", sessionID, "AlbumID", albumID, "FileName", Path.GetFileName(filepath));
        }
        public ResultImagesDelete ImagesDelete(string sessionID, int imageID)
        {
            return json.Call<ResultImagesDelete>("images.delete", null, "SessionID", sessionID, "ImageID", imageID);
        }
        public ResultImagesGetStats ImagesGetStats(string sessionID, int imageID, int month, int year)
        {
            return json.Call<ResultImagesGetStats>("images.getStats", null, "SessionID", sessionID, "ImageID", imageID, "Month", month, "Year", year);
        }

        public ResultCategoriesGet CategoriesGet(string sessionID)
        {
            return List<ResultCategoriesGet>("categories.get", "SessionID", sessionID);
        }
        public ResultCategoriesCreate CategoriesCreate(string sessionID, string name)
        {
            return json.Call<ResultCategoriesCreate>("categories.create", null, "SessionID", sessionID, "Name", name);
        }
        public ResultCategoriesDelete CategoriesDelete(string sessionID, int categoryID)
        {
            return json.Call<ResultCategoriesDelete>("categories.delete", null, "SessionID", sessionID, "CategoryID", categoryID);
        }
        public ResultCategoriesRename CategoriesRename(string sessionID, int categoryID, string name)
        {
            return json.Call<ResultCategoriesRename>("categories.rename", null, "SessionID", sessionID, "CategoryID", categoryID, "Name", name);
        }

        public ResultSubcategoriesGet SubcategoriesGet(string sessionID, int categoryID)
        {
            return List<ResultSubcategoriesGet>("subcategories.get", "SessionID", sessionID, "CategoryID", categoryID);
        }
        public ResultSubcategoriesGetAll SubcategoriesGetAll(string sessionID)
        {
            return List<ResultSubcategoriesGetAll>("subcategories.getAll", "SessionID", sessionID);
        }
        public ResultSubcategoriesCreate SubcategoriesCreate(string sessionID, string name, int categoryID)
        {
            return json.Call<ResultSubcategoriesCreate>("subcategories.create", null, "SessionID", sessionID, "Name", name, "CategoryID", categoryID);
        }
        public ResultSubcategoriesDelete SubcategoriesDelete(string sessionID, int subcategoryID)
        {
            // The parameter name here is SubCategoryID, with a capital C.
            return json.Call<ResultSubcategoriesDelete>("subcategories.delete", null, "SessionID", sessionID, "SubCategoryID", subcategoryID);
        }
        public ResultSubcategoriesRename SubcategoriesRename(string sessionID, int subcategoryID, string name)
        {
            return json.Call<ResultSubcategoriesRename>("subcategories.rename", null, "SessionID", sessionID, "SubCategoryID", subcategoryID, "Name", name);
        }
    }

    /// <summary>
    /// Sends a call to the service as a query (method, APIKey and name/value pairs) and reads its
    /// JSON answer. The address comes from CALVOLIO_API_URL, else the public service.
    /// </summary>
    public class JsonTransport
    {
        /// <summary>
        /// Sent url-encoded as APIKey on every request.
        /// </summary>
        public string apiKey;
        /// <summary>
        /// Copied to each request's User-Agent header.
        /// </summary>
        public string userAgent;
        /// <summary>
        /// Read when the transport is constructed, so changing the environment variable later does
        /// not affect an existing instance.
        /// </summary>
        public string url = Environment.GetEnvironmentVariable("CALVOLIO_API_URL") ?? "http://api.calvolio.com/services/api/json/";

        public T Call<T>(string method, NameValueCollection options, params object[] arguments) where T : ResultBaseClass
        {
            return Send<T>(method, options, null, arguments);
        }

        public T Upload<T>(string method, byte[] data, params object[] arguments) where T : ResultBaseClass
        {
            return Send<T>(method, null, data, arguments);
        }

        /// <summary>
        /// Upload passes data and no options; Call passes options and no data. The method gets the
        /// prefix "calvolio.", so "albums.get" is sent as method=calvolio.albums.get.
        /// </summary>
        private T Send<T>(string method, NameValueCollection options, byte[] data, object[] arguments) where T : ResultBaseClass
        {
            var query = new StringBuilder(url).Append("?method=calvolio.").Append(method).Append("&APIKey=").Append(HttpUtility.UrlEncode(apiKey));
            // arguments alternates name, value, name, value, and an odd count makes arguments[i +
            // 1] throw IndexOutOfRangeException. A null value drops its pair. Values are converted
            // with the invariant culture, so true becomes True and 1234 stays 1234 without
            // separators. Names are appended unencoded.
            for (int i = 0; i < arguments.Length; i += 2)
                if (arguments[i + 1] != null)
                    query.Append('&').Append(arguments[i]).Append('=').Append(HttpUtility.UrlEncode(Convert.ToString(arguments[i + 1], CultureInfo.InvariantCulture)));
            // Enumerating a NameValueCollection yields its keys, and options[name] joins several
            // values for one key with commas.
            if (options != null)
                foreach (string name in options)
                    query.Append('&').Append(name).Append('=').Append(HttpUtility.UrlEncode(options[name]));

            var request = (HttpWebRequest)WebRequest.Create(query.ToString());
            request.UserAgent = userAgent;
            // Only uploads use POST, with the file as body; every other call is a GET, and even
            // uploads keep their parameters in the query string.
            if (data != null)
            {
                request.Method = "POST";
                using (Stream body = request.GetRequestStream())
                    body.Write(data, 0, data.Length);
            }
            string text;
            // The whole answer is read as text before parsing.
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                text = reader.ReadToEnd();

            JObject answer = JObject.Parse(text);
            string stat = (string)answer["stat"];
            // Any stat other than "ok" throws, carrying the service's message and numeric code;
            // List relies on that code to recognise 15.
            if (stat != "ok")
            {
                string message = (string)answer["message"];
                throw new CalvoLioApiException(message, (int)answer["code"], stat, message);
            }
            // Json.NET maps the answer's properties onto T's public fields by name, matching
            // case-insensitively, so stat fills ResultBaseClass.stat.
            return answer.ToObject<T>();
        }
    }
}
