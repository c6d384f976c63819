using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;

using NLog;

namespace Tordalor
{
	public static class OtherCallHelper
	{
		private static Logger log = LogManager.GetCurrentClassLogger();

		// attempts to find the other call assuming that avCall is either of the pair in the BackToBack BridgeCallAppContext. 

		public static AudioVideoCall GetOtherAudioVideoCall(AudioVideoCall avCall)
		{
			// Returns the opposite leg of a back-to-back pair found through ApplicationContext,
			// matching by reference. Returns null when the context is missing or of another type,
			// when avCall is neither leg, or when the other leg is not an AudioVideoCall.
			BackToBack.IBackToBackCall btbCall = avCall.ApplicationContext as BackToBack.IBackToBackCall;
			if ( btbCall == null)
			{
				if (avCall.ApplicationContext == null)
				{
					log.Warn("Unexpected null call ApplicationContext");
				}
				else
				{
					log.Warn("Unexpected type for call ApplicationContext: '{0}'", avCall.ApplicationContext);
				}
				return null;
			}

			// check which of the calls is our input avCall and choose the other call back
			if (avCall == btbCall.IncomingCall )
			{
				return btbCall.OutgoingCall as AudioVideoCall;
			}			
			else if (avCall == btbCall.OutgoingCall)			
			{
				return btbCall.IncomingCall as AudioVideoCall;
			}
			else
			{
				log.Warn("Cannot find myself in call ApplicationContext");
				return null;
			}

		}//GetOtherAudioVideoCall
	} // class OtherCallHelper

}
