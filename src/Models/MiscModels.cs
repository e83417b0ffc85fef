using Microsoft.Maui.Graphics;
using SQLite;
using System.Text.Json.Serialization;

namespace BrideZa.Models
{
    public class MiscModels
    {
    }

    /// <summary>
    /// general application log entry, used for tracking application logs within teh app
    /// </summary>
    public class ApplicationLogEntry
    {
        /// <summary>
        /// Reporting function or name
        /// </summary>
        public string Name { get; set; } = "Name N/A";

        /// <summary>
        /// Message from the code or function
        /// </summary>
        public string Message { get; set; } = "Message N/A";

        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// used to send out in-app notification where an event happens, i.e. a download of a file or an opening function
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// ms timeoute
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// message to users
        /// </summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// notification color
        /// </summary>
        public Color NotificationColor { get; set; } = Colors.Gray;


        /// <summary>
        /// timestamp of notification
        /// </summary>
        public DateTime NotificationTime { get; set; } = DateTime.Now;
        
        /// <summary>
        /// notifcation type option
        /// </summary>
        public string NotificationType { get; set; } = "";

        /// <summary>
        /// file name
        /// </summary>
        public string  NotificationFile { get; set; }  = "";

    }

    /// <summary>
    /// represents a fishing document in the S3 fishing documents bucket, all details needed to downloaded and inidentfy i.e. dates region and form of license
    /// </summary>
    public class FishingDocContainer
    {
        /// <summary>
        /// the document lis tfor this fishery etnry
        /// </summary>
        public List<FishingDocument> DocumentsList { get; set; }
         
        /// <summary>
        /// name of the docuemnt
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// doc description
        /// </summary>
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// fishing document entity e.g. license file for ICES VIIc which contains filename and other details so that teh user can locate, view and download it if required
    /// </summary>
    public class FishingDocument
    {
        /// <summary>
        /// Name of document e.g.licesne_ices_vii_c.pdf
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// document persistent id
        /// </summary>
        public string GUID { get; set; } = "";

        /// <summary>
        /// document description 
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// document fnile name
        /// </summary>
        public string FileName { get; set; } = "";

        /// <summary>
        /// if fishery specific, this is the fishery name wrt to the database, do not edit
        /// </summary>
        public string Fishery { get; set; } = "";

        /// <summary>
        /// S3 bucket name
        /// </summary>
        public string S3Bucket { get; set; } = "";

        /// <summary>
        /// S3 file key
        /// </summary>
        public string S3FileKey { get; set; } = "";
    }
}
