/*
 * Serves catalog data to the front end and handles a few writes. It reads feature and thematic
 * categories and banners from the database, toggles a client's favorite machine, saves an uploaded
 * image file and writes a daily text log. The category readers map each row to ResponseCategories
 * and derive the image file name from the id and ContentType. UploadImage picks a folder from the
 * type, builds a file name, checks that it is a bare file name and writes the decoded bytes.
 * AddLog appends one timestamped line per call to a daily file and discards its own errors.
 */
using GST.Core.AccessControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Web.Http.Cors;
using GST.Core.Security;
using System.Drawing;
using GST.Core.CasinoOnline;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {
        #region Get

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetFeatures")]
        [System.Web.Http.HttpPost]
        public List<ResponseCategories> GetFeatures(Newtonsoft.Json.Linq.JObject jsonData)
        {
            DataServer dsSG = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            List<ResponseCategories> lstResponse = new List<ResponseCategories>();
            ResponseCategories Response;

            string category = ((dynamic)jsonData).category.Value;
            // Only "L" selects live games. Every other category value selects non-live ones, so
            // the query always receives a fixed 1 or 0.
            var IsLive = category == "L" ? "1" : "0";

            using (SqlDataReader dr = dsSG.GetReaderSQL(string.Format("select * from LANDETIX_Categories where Type='F' and visible=1 and IsLiveGame ={0} order by OrderCategory",IsLive)))
                {
                    while (dr.Read())
                    {
                        Response = new ResponseCategories();

                        Response.IdCategory = Convert.ToInt32(dr["IdCategory"]);
                        Response.Name = dr["Name"].ToString();
                        Response.ShortName = dr["ShortName"].ToString();
                        Response.IsLive = dr["IsLiveGame"].ToString();
                        Response.Type = dr["Type"].ToString();

                        // The image name is IdCategory plus an extension taken from the MIME type;
                        // 12 with image/png gives 12.png. Any other type, or a NULL, leaves imagen
                        // unset.
                        switch (dr["ContentType"])
                        {
                            case "image/jpeg":
                                Response.imagen = Response.IdCategory.ToString() + ".jpg";
                                break;
                            case "image/png":
                                Response.imagen = Response.IdCategory.ToString() + ".png";
                                break;
                            case "image/gif":
                                Response.imagen = Response.IdCategory.ToString() + ".gif";
                                break;
                        }

                        lstResponse.Add(Response);
                    }
                }
          
            return lstResponse;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetTematics")]
        [System.Web.Http.HttpPost]
        public List<ResponseCategories> GetTematics(Newtonsoft.Json.Linq.JObject jsonData)
        {
            DataServer dsSG = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            List<ResponseCategories> lstResponse = new List<ResponseCategories>();
            ResponseCategories Response;

            // Uses the same row mapping as GetFeatures, but for type T and with no live-game
            // filter.
            using (SqlDataReader dr = dsSG.GetReaderSQL(string.Format("select * from LANDETIX_Categories where Type='T' and visible=1  order by OrderCategory")))
            {
                while (dr.Read())
                {
                    Response = new ResponseCategories();

                    Response.IdCategory = Convert.ToInt32(dr["IdCategory"]);
                    Response.Name = dr["Name"].ToString();
                    Response.ShortName = dr["ShortName"].ToString();
                    Response.IsLive = dr["IsLiveGame"].ToString();
                    Response.Type = dr["Type"].ToString();

                    switch (dr["ContentType"])
                    {
                        case "image/jpeg":
                            Response.imagen = Response.IdCategory.ToString() + ".jpg";
                            break;
                        case "image/png":
                            Response.imagen = Response.IdCategory.ToString() + ".png";
                            break;
                        case "image/gif":
                            Response.imagen = Response.IdCategory.ToString() + ".gif";
                            break;
                    }

                    lstResponse.Add(Response);
                }
            }

            return lstResponse;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/SetLiked")]
        [System.Web.Http.HttpPost]
        public void SetLiked(Newtonsoft.Json.Linq.JObject jsonData)
        {
            DataServer dsSG = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            long idclient = 0;
            int idMachine = 0;
            string flag = String.Empty;
            try
            {
                // flag is reused for each field and ends up holding the Like value. A missing or
                // non-numeric field ends the call silently without changing anything.
                flag = ((dynamic)jsonData).IdClient.Value;
                idclient = Convert.ToInt64(flag);
                flag = ((dynamic)jsonData).IdMachine.Value;
                idMachine = Convert.ToInt32(flag);
                flag = ((dynamic)jsonData).Like.Value;
            }
            catch
            {
                return;
            }

            // Only exactly "1" adds the favorite. Any other Like value, such as "0" or "true",
            // removes it.
            if (flag == "1")
            {
                ClientFavorites.Insert(idclient, idMachine);
            }
            else
                ClientFavorites.Delete(idclient, idMachine);
           
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/LoadBanners")]
        [System.Web.Http.HttpPost]
        public List<ResponseBanners> LoadBanners()
        {
            DataServer dsSG = new MsSQLServer(GST.Core.FWK.DataAccess.DataAccess.DSN);

            List<ResponseBanners> lstResponse = new List<ResponseBanners>();
            ResponseBanners Response;

            // Runs a stored procedure by name. Its result must include Name, FileName and URL, and
            // NULL file names or URLs are mapped to empty strings.
            using (SqlDataReader dr = dsSG.GetReaderSQL(string.Format("LANDETIX_P_S_LANDETIX_AdvertisingShow")))
            {
                while (dr.Read())
                {
                    Response = new ResponseBanners();

                    Response.Name = dr["Name"].ToString();
                    Response.imagen = dr["FileName"] == DBNull.Value ?  string.Empty: dr["FileName"].ToString();
                    Response.ContentType = string.Empty;
                    Response.URL = dr["URL"]  == DBNull.Value ? string.Empty : dr["URL"].ToString();

                    lstResponse.Add(Response);
                }
            }

            return lstResponse;
        }

        #endregion

        #region Set

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UploadImage")]
        [System.Web.Http.HttpPost]
        public bool UploadImage(Newtonsoft.Json.Linq.JObject jsonData)
        {
            string path = "";
            string result = "";

            try
            {
                string Type = ((dynamic)jsonData).Type.Value;
                string imageName = ((dynamic)jsonData).IdImage.Value;
                string ImageFormat = ((dynamic)jsonData).Format.Value;
                string base64String = ((dynamic)jsonData).Image.Value;

                byte[] bytes = Convert.FromBase64String(base64String);

                // Type C writes to the category image folder and every other type writes to the
                // game folder. The folder path is joined directly to the file name, so it must end
                // with a separator.
                path = Type == "C" ? GST.Core.CasinoOnline.Configure.SiteCategoryImagePath : GST.Core.CasinoOnline.Configure.SiteGameImagePath;

                // Types 1 to 3 insert -1, -2 or -3 before the first dot of IdImage, so game.png
                // with type 2 gives game-2.png. A name without a dot makes Substring throw, and
                // the catch returns false. Other types append Format to IdImage as given, so 7
                // with .jpg gives 7.jpg.
                switch (Type)
                {
                    case "1":
                        result = imageName.Substring(0, imageName.IndexOf(".")) + "-1" + imageName.Substring(imageName.IndexOf("."));
                        break;
                    case "2":
                        result = imageName.Substring(0, imageName.IndexOf(".")) + "-2" + imageName.Substring(imageName.IndexOf("."));
                        break;
                    case "3":
                        result = imageName.Substring(0, imageName.IndexOf(".")) + "-3" + imageName.Substring(imageName.IndexOf("."));
                        break;
                    default:
                        result = imageName + ImageFormat;
                        break;
                }

                // The name is rejected, and nothing is written, when it is empty, contains invalid
                // file-name characters, differs from its own GetFileName (that is, has a directory
                // part) or consists only of dots and spaces.
                if (string.IsNullOrEmpty(result) || result.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(result) != result || result.Trim('.', ' ').Length == 0)
                {
                    return false;
                }

                // FileMode.Create overwrites any existing file with the same name.
                using (FileStream stream = new FileStream(path + result, FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one file per day, named from the yyyyMMdd of the call time, in a fixed folder
        /// that is created on first use. FileShare.ReadWrite lets other readers and writers open
        /// the file at the same time. Every error inside the try is discarded, so a failed write
        /// does not reach the caller.
        /// </summary>
        public static void AddLog(string Text)
        {
            string myfile = "LandeTix" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            string Ruta = "c:\\GST\\@Logs\\APIS";

            try
            {
                if (!Directory.Exists(Ruta))
                {
                    Directory.CreateDirectory(Ruta);
                }

                using (FileStream Archivo = new FileStream(Ruta + "\\" + myfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter sw = new StreamWriter(Archivo))
                    {
                        // Each line is the local time to the millisecond, a comma, then the text
                        // exactly as given.
                        sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + Text);
                    }
                }
            }
            catch { }
        }

        #endregion
    }
}
