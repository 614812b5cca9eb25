/*
 * Holds one web request, a wait handle and the outcome of that request as a flag plus a text.
 */
using System.Net;
using System.Threading;

namespace TALRORO.APILibrary.API
{
    class AsyhObject
    {
        public WebRequest webRequest { set; get; }
        public EventWaitHandle wait { set; get; }
        public bool Result { set; get; }
        public string Description { set; get; }
    }
}
