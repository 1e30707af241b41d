// Stand-in of the authentication server client's request: the outcome of one call.
using System.Collections.Generic;

namespace com.cydalix.pinsafe
{
    public class SwivelRequest
    {
        public enum SwivelStatus { Ok, Error }

        public string Error { get; set; }

        public List<string> Warnings { get; } = new List<string>();

        public SwivelStatus Status { get { return Error == null ? SwivelStatus.Ok : SwivelStatus.Error; } }
    }
}
