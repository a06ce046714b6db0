using System.Linq;

namespace SOLNOTEC.BaseClass.EntityModel
{
    // This api will show a Web button to launch browser window to show the device webpage from Web Configure panel
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        /// <summary>
        /// Starts true, so a new instance reports a web page even before url is set; url starts
        /// empty, never null.
        /// </summary>
        bool _hasUrl = true;
        string _url = string.Empty;

        public SOLNOTECWebConfigurable()
        {
        }

        public bool hasUrl
        {
            get => _hasUrl;
            set => _hasUrl = value;
        }
        public string url
        {
            get => _url;
            set => _url = value;
        }
    }
}
