using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Utils 
{
	/// <summary>
	/// A callback to modify the dialed-up URI before sending INVITE
	/// </summary>
 	/// <param name="userEndpoint">The endpoint establishing the call</param>
	/// <param name="dialedUri">The dialed URI before modification</param>
	/// <param name="headers">The signaling headers of the call</param>
	/// <returns>The translated dialed URI</returns>
	public delegate string CustomDialTranslator(UserEndpoint userEndpoint, string dialedUri, List<SignalingHeader> headers);
}
