namespace Tordalor {
	namespace Intercept {
		using System;
		using System.Collections.Generic;
		using System.Linq;
		using System.Text;
		
		using HttpUtils;
		using Utilities;
		using BackToBack;
		using Microsoft.Rtc.Collaboration;
		using Microsoft.Rtc.Signaling;
		
		using Messages;
		/// <summary>
		/// Parameters being sent to control program according interception alert
		/// </summary>
		internal class SendMsg
		{
			
			private UserEndpoint _userEndpoint;
			private Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall _outAvCall;
			private Microsoft.Rtc.Collaboration.CallReceivedEventArgs<Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall> _callArgs;
			private Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall _inAvCall;
			private System.Collections.Generic.List<Microsoft.Rtc.Signaling.SignalingHeader> _outHeaders;
			private IBackToBackCall _tordalorCall;
			
			
			public UserEndpoint UserEndpoint { get {
					return this._userEndpoint;
				}}
			
			
			public Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall OutAvCall { get {
					return this._outAvCall;
				}}
			
			
			public Microsoft.Rtc.Collaboration.CallReceivedEventArgs<Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall> CallArgs { get {
					return this._callArgs;
				}}
			
			
			public Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall InAvCall { get {
					return this._inAvCall;
				}}
			
			
			public System.Collections.Generic.List<Microsoft.Rtc.Signaling.SignalingHeader> OutHeaders { get {
					return this._outHeaders;
				}}
			
			
			public IBackToBackCall TordalorCall { get {
					return this._tordalorCall;
				}}
			
			public SendMsg(UserEndpoint userEndpoint, Microsoft.Rtc.Collaboration.CallReceivedEventArgs<Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall> callArgs, Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall outAvCall, Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall inAvCall, System.Collections.Generic.List<Microsoft.Rtc.Signaling.SignalingHeader> outHeaders, IBackToBackCall tordalorCall)
			{
				this._userEndpoint = userEndpoint;
				this._inAvCall = inAvCall;
				this._outHeaders = outHeaders;
				this._outAvCall = outAvCall;
				this._callArgs = callArgs;
				this._tordalorCall = tordalorCall;
			}
			
			private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
			
			public System.IAsyncResult BeginSendQuery(System.AsyncCallback userCallback, System.Collections.Specialized.NameValueCollection query, object state)
			{
				Utilities.AsyncResult<Tordalor.Messages.Answer> r = new Utilities.AsyncResult<Tordalor.Messages.Answer>(userCallback, state);
				r.Data = this._userEndpoint.InnerEndpoint;
				try {
					Microsoft.Rtc.Signaling.RealTimeAddress uri = new Microsoft.Rtc.Signaling.RealTimeAddress(this._userEndpoint.OwnerUri);
					System.Net.Mime.ContentType contentType = new System.Net.Mime.ContentType("X-TORDALOR/Query");
					string msg = query.ToString();
					byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(msg);
					log.Info("Start sending message from UserEndpoint ID: \'{0}\' ", this._userEndpoint.InnerEndpoint.Id);
					this._userEndpoint.InnerEndpoint.BeginSendMessage(Microsoft.Rtc.Signaling.MessageType.CPIM, uri, contentType, messageBytes, new System.AsyncCallback(this.CompleteSendMessage), r);
				} catch (System.Exception exc) {
					log.WarnException("Exception occured in BeginSendQuery", exc);
					r.SetAsCompleted(exc, true);
					this.SafeDecline(this._inAvCall, 404);
				}
				return r;
			}
			
			public Tordalor.Messages.Answer EndSendQuery(System.IAsyncResult ar)
			{
				return ((Utilities.AsyncResult<Tordalor.Messages.Answer>)(ar)).EndInvoke();
			}
			
			private void SafeDecline(Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall avCall, int respCode)
			{
				System.Threading.Interlocked.Increment(ref TordalorCallTracker.Instance.CallCntToOcs.FailedCalls);
				TordalorCallTracker.Instance.CallCntToOcs.SafeIncErrCodeCnt(respCode);
				try {
					avCall.Decline(new Microsoft.Rtc.Collaboration.CallDeclineOptions(respCode));
				} catch (System.Exception exc) {
					log.WarnException("Decline error", exc);
				}
			}
			
			private void CompleteSendMessage(System.IAsyncResult ar)
			{
				Utilities.AsyncResult<Tordalor.Messages.Answer> reqResult = ar.AsyncState as Utilities.AsyncResult<Tordalor.Messages.Answer>;
				Microsoft.Rtc.Signaling.RealTimeEndpoint endpoint = reqResult.Data as Microsoft.Rtc.Signaling.RealTimeEndpoint;
				try {
					Microsoft.Rtc.Signaling.SipResponseData messageResponseData = endpoint.EndSendMessage(ar);
					log.Info("Message from Endpoint \'{0}\' sent to the recepients. response id \'{1}\' and response content \'{2}\' FROM: \'{3}\' Message content: {4}", endpoint.Id, messageResponseData.ResponseCode, messageResponseData.ResponseText, messageResponseData.ToHeader, messageResponseData.GetMessageBodyString());
					ResponseContent respMessage = XmlSerializerCache.Instance.DeserializeFromString<ResponseContent>(messageResponseData.GetMessageBodyString());
					if ((respMessage.Status == ResponseStatus.OK)) {
						Tordalor.Messages.Answer parsedResult = null;
						if ((respMessage.interceptResponseContent != null)) {
							parsedResult = new Tordalor.Messages.Answer(respMessage.interceptResponseContent.Dest);
						} else if ((respMessage.handOverResponseContent != null)) {
							Microsoft.Rtc.Signaling.SignalingHeader replaceHeader = new Microsoft.Rtc.Signaling.SignalingHeader("REPLACES", respMessage.handOverResponseContent.Replace);
							this._outHeaders.Add(replaceHeader);
							parsedResult = new Tordalor.Messages.Answer(respMessage.handOverResponseContent.Dest);
						} else {
							throw new Microsoft.Rtc.Signaling.OperationFailureException("Unknown message");
						}
						reqResult.SetAsCompleted(parsedResult, false);
					} else {
						throw new Microsoft.Rtc.Signaling.OperationFailureException(string.Format("Response status is \'{0}\'", respMessage.Status));
					}
				} catch (System.Exception exc) {
					reqResult.SetAsCompleted(exc, false);
					log.WarnException("Exception occured on CompleteSendMessage", exc);
					this.SafeDecline(this._inAvCall, 404);
				}
			}
		}
	}
}
namespace Tordalor {
	namespace Ice {
		using System.Xml.Serialization;
		
		using Microsoft.Rtc.Signaling;
		
		using Tordalor.Ice.Serialization;
		using Utilities;
		using HttpUtils;
		using System.Threading;
		using Microsoft.Rtc.Collaboration;
		using System.Diagnostics;
		using System.Collections.Generic;
		using System.Text;
		using System.Linq;
		using System;
		using System.Net.Mime;

		public class EdgeServerInfo
		{
			
			/// <summary>
			/// Gets or sets the location.
			/// </summary>
			
			public Tordalor.Ice.Serialization.locationType Location { get; private set; }

			/// <summary>
			/// Gets relay's host name.
			/// </summary>
			
			public string Host { get; private set; }

			/// <summary>
			/// Gets TCP port.
			/// </summary>
			
			public int TcpPort { get; private set; }

			/// <summary>
			/// Gets UDP port.
			/// </summary>
			
			public int UdpPort { get; private set; }

			/// <summary>Initializes a new instance of the <see cref="EdgeServerInfo"/> class. </summary>
			/// <param name="location">The location.</param>
			/// <param name="host">The host.</param>
			/// <param name="tcpPort">The tcp port.</param>
			/// <param name="udpPort">The udp port.</param>
			public EdgeServerInfo(Tordalor.Ice.Serialization.locationType location, string host, int tcpPort, int udpPort)
			{
				this.Location = location;
				Host = host;
				TcpPort = tcpPort;
				UdpPort = udpPort;
			}

			/// <summary>Returns a string that represents the current object.</summary>
			/// <returns>A string that represents the current object.</returns>
			public override string ToString()
			{
				return Host + "(" + this.Location.ToString() + ")=>tcp:" + TcpPort + ",udp:" + UdpPort;
			}
		}

		public class EdgeServerCredentials
		{
			
			private System.Collections.Generic.List<EdgeServerInfo> _edgeServersList;

			/// <summary>
			/// Gets the owner URI for which the credentials are returned.
			/// </summary>
			
			public string OwnerUri { get; private set; }

			/// <summary>
			/// Gets the edge username to use in STUN TURN allocate requests.
			/// </summary>
			
			public string B64EdgeUsername { get; private set; }

			/// <summary>
			/// Gets the edge password to use in STUN TURN Allocate requests.
			/// </summary>
			
			public string B64EdgePassword { get; private set; }

			/// <summary>
			/// Gets the duration of the credentials.
			/// </summary>
			
			public int DurationMinutes { get; private set; }

			/// <summary>
			/// Gets the edge servers list associated with these credentials.
			/// </summary>
			
			public EdgeServerInfo[] EdgeServers { get {
					lock (this._edgeServersList) {
						return _edgeServersList.ToArray();
					}
				}}

			/// <summary>Initializes a new instance of the <see cref="EdgeServerCredentials"/> class. </summary>
			/// <param name="ownerUri">The owner URI.</param>
			/// <param name="durationMinutes">The duration minutes.</param>
			/// <param name="b64EdgeUsername">The B64 edge username.</param>
			/// <param name="b64EdgePassword">The B64 edge password.</param>
			/// <param name="edgeServers">The edge servers.</param>
			public EdgeServerCredentials(string ownerUri, int durationMinutes, string b64EdgeUsername, string b64EdgePassword, System.Collections.Generic.IEnumerable<EdgeServerInfo> edgeServers)
			{
				this.OwnerUri = ownerUri;
				this.DurationMinutes = durationMinutes;
				this.B64EdgeUsername = b64EdgeUsername;
				this.B64EdgePassword = b64EdgePassword;
				this._edgeServersList = new System.Collections.Generic.List<Tordalor.Ice.EdgeServerInfo>(edgeServers);
			}
		}

		public class EdgeServerServices
		{
			
			private byte[] _reqBytes;
			private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

			private static string _defaultDuration = "480";

			private static string _mrasVersion = "2.0";

			private static string _mrasContentTypeStr = "application/msrtc-media-relay-auth+xml";

			private static ContentType _mrasContentType = new ContentType(_mrasContentTypeStr);
			
			private Tordalor.Ice.EdgeServerCredentials _cachedCredentials;
			private TimerItem _credentialTimer;
			private bool _refreshRequired;

			private int _reqInProgress;
			
			
			public UserEndpoint UserEndpoint { get; private set; }

			
			public string MrasUri { get; private set; }

			/// <summary>Initializes a new instance of the <see cref="EdgeServerServices"/> class. </summary>
			/// <param name="userEndpoint">The user endpoint.</param>
			/// <param name="mrasUri">The MRAS URI.</param>
			public EdgeServerServices(UserEndpoint userEndpoint, string mrasUri)
			{
				this.UserEndpoint = userEndpoint;
				this.MrasUri = mrasUri;
				this.UserEndpoint.StateChanged += new System.EventHandler<Microsoft.Rtc.Collaboration.LocalEndpointStateChangedEventArgs>(this.UserEndpointStateChanged);
			}

			#region Content Generators

			/// <summary>
			/// Build the XML request to MRAS
			/// </summary>
			/// <returns></returns>
			private Tordalor.Ice.Serialization.requestType BuildRequest()
			{
				Tordalor.Ice.Serialization.credentialsRequestType credReq = new Tordalor.Ice.Serialization.credentialsRequestType();
				credReq.identity = this.UserEndpoint.OwnerUri;
				credReq.credentialsRequestID = "777";
				credReq.location = Tordalor.Ice.Serialization.locationType.intranet;
				credReq.duration = _defaultDuration;
				
				Tordalor.Ice.Serialization.requestType req = new Tordalor.Ice.Serialization.requestType();
				req.credentialsRequest = new Tordalor.Ice.Serialization.credentialsRequestType[] {credReq};
				req.from = this.UserEndpoint.OwnerUri;
				req.to = this.MrasUri;
				req.requestID = "777";
				req.version = _mrasVersion;
				return req;
			}

			#endregion Content Generators

			/// <summary>
			/// Requests edge credentials from the MRAS specified at construction through the user endpoint.
			/// Returns the cached credentials when they are still available.
			/// </summary>
			/// <param name="asyncCallback">The async callback.</param>
			/// <param name="state">The state.</param>
			/// <returns>An outstanding async result.</returns>
			public System.IAsyncResult BeginGetCredentials(System.AsyncCallback asyncCallback, object state)
			{
				Utilities.AsyncResult<Tordalor.Ice.EdgeServerCredentials> r = new Utilities.AsyncResult<Tordalor.Ice.EdgeServerCredentials>(asyncCallback, state);
				if ((_cachedCredentials != null)) {
					log.Info("\'{0}\' got cached edge credentials", this.UserEndpoint.OwnerUri);
					r.SetAsCompleted(_cachedCredentials, true);
					_refreshRequired = true; // Mark credentials as require refresh as we have returned cached value.
					return r;
				}
				// Mark credentials as not yet required.
				_refreshRequired = false;
				byte[] serializedBytes = _reqBytes;
				if ((serializedBytes == null)) {
					Tordalor.Ice.Serialization.requestType request = this.BuildRequest();
					try {
						serializedBytes = XmlSerializerCache.Instance.Serialize(request);
					} catch (System.Exception e) {
						log.WarnException("Error serializing MRAS request", e);
						throw;
					}
					_reqBytes = serializedBytes;
				}
				r.Data = this.UserEndpoint.InnerEndpoint;
				if ((System.Threading.Interlocked.CompareExchange(ref _reqInProgress, 1, 0) != 0)) {
					throw new Microsoft.Rtc.Signaling.OperationFailureException("credentails request already in progress");
				}
				try {
					Microsoft.Rtc.Signaling.RealTimeAddress mrasDestination = new Microsoft.Rtc.Signaling.RealTimeAddress(this.MrasUri);
					this.UserEndpoint.InnerEndpoint.BeginSendMessage(Microsoft.Rtc.Signaling.MessageType.CPIM, mrasDestination, _mrasContentType, serializedBytes, new System.AsyncCallback(this.ReqSendCompleted), r);
				} catch (System.Exception e) {
					log.WarnException(string.Format("\'{0}\' Error BeginSendMessage MRAS request", this.UserEndpoint.OwnerUri), e);
					_reqInProgress = 0;
					throw;
				}
				return r;
			}

			/// <summary>
			/// Callback invoked when asynchronous request has been completed.
			/// </summary>
			/// <param name="ar">Async result.</param>
			public Tordalor.Ice.EdgeServerCredentials EndGetCredentials(System.IAsyncResult ar)
			{
				_reqInProgress = 0;
				return ((Utilities.AsyncResult<Tordalor.Ice.EdgeServerCredentials>)(ar)).EndInvoke();
			}
			
			private void UserEndpointStateChanged(object sender, Microsoft.Rtc.Collaboration.LocalEndpointStateChangedEventArgs e)
			{
				if ((e.State == Microsoft.Rtc.Collaboration.LocalEndpointState.Terminated)) {
					this.UserEndpoint.StateChanged -= new System.EventHandler<Microsoft.Rtc.Collaboration.LocalEndpointStateChangedEventArgs>(this.UserEndpointStateChanged);
					Terminate();
				}
			}
			
			private void Terminate()
			{
				Microsoft.Rtc.Signaling.TimerItem credTimer = _credentialTimer;
				if ((credTimer != null)) {
					credTimer.Stop();
					credTimer.Expired -= new System.EventHandler(CredentialTimerExpired);
				}
			}

			/// <summary>
			/// Callback invoked once a MRAS request has been sent. 
			/// </summary>
			/// <param name="ar">Async result.</param>
			private void ReqSendCompleted(System.IAsyncResult ar)
			{
				Utilities.AsyncResult<Tordalor.Ice.EdgeServerCredentials> reqResult = ar.AsyncState as Utilities.AsyncResult<Tordalor.Ice.EdgeServerCredentials>;
				Microsoft.Rtc.Signaling.RealTimeEndpoint endpoint = reqResult.Data as Microsoft.Rtc.Signaling.RealTimeEndpoint;
				Microsoft.Rtc.Signaling.SipResponseData mrasResponse;
				try {
					mrasResponse = endpoint.EndSendMessage(ar);
				} catch (System.Exception e) {
					reqResult.SetAsCompleted(e, false);
					return;
				}
				
				string mrasResponseContent = mrasResponse.GetMessageBodyString();

				if ((mrasResponseContent == null)) {
					reqResult.SetAsCompleted(new Microsoft.Rtc.Signaling.OperationFailureException("Empty MRAS message response"), false);
					return;
				}
				
				Tordalor.Ice.Serialization.responseType deserializedResult;
				try {
					deserializedResult = HttpUtils.XmlSerializerCache.Instance.DeserializeFromString<Tordalor.Ice.Serialization.responseType>(mrasResponseContent);
				} catch (System.Exception e) {
					log.WarnException("Error deserializing mras response", e);
					reqResult.SetAsCompleted(e, false);
					return;
				}
				
				if ((deserializedResult.reasonPhrase != Tordalor.Ice.Serialization.reasonPhraseType.OK)) {
					Microsoft.Rtc.Signaling.OperationFailureException opFailureEx = new Microsoft.Rtc.Signaling.OperationFailureException("MRAS respone error: " + deserializedResult.reasonPhrase.ToString());
					reqResult.SetAsCompleted(opFailureEx, false);
					return;
				}
				
				if ((deserializedResult.credentialsResponse.Length != 1)) {
					Microsoft.Rtc.Signaling.OperationFailureException opFailureEx = new Microsoft.Rtc.Signaling.OperationFailureException("Unexpected number of MRAS credentials: " + deserializedResult.credentialsResponse.Length);
					reqResult.SetAsCompleted(opFailureEx, false);
					return;
				}
				
				System.Collections.Generic.List<EdgeServerInfo> relays = new System.Collections.Generic.List<EdgeServerInfo>();
				foreach (Tordalor.Ice.Serialization.mediaRelayType serializedRelay in deserializedResult.credentialsResponse[0].mediaRelayList) {
					relays.Add(new EdgeServerInfo(serializedRelay.location, serializedRelay.Item, serializedRelay.tcpPort, serializedRelay.udpPort));
				}
				
				Tordalor.Ice.Serialization.credentialsType serializedCreds = deserializedResult.credentialsResponse[0].credentials;
				int durationMinutes;
				if ((!int.TryParse(serializedCreds.duration, out durationMinutes))) {
					Microsoft.Rtc.Signaling.OperationFailureException opFailureEx = new Microsoft.Rtc.Signaling.OperationFailureException("Cannot parse MRAS duration response: " + serializedCreds.duration);
					reqResult.SetAsCompleted(opFailureEx, false);
					return;
				}
				
				Tordalor.Ice.EdgeServerCredentials serverCredentials = new Tordalor.Ice.EdgeServerCredentials(deserializedResult.from, durationMinutes, serializedCreds.username, serializedCreds.password, relays);
				_cachedCredentials = serverCredentials;
				int ttltimeout = durationMinutes * 60 * 9 / 10; // 90% of the provided duration, in seconds
				if (ttltimeout == 0)
					ttltimeout = 1;
				// TimerItem needs to be started to start new timer
				if (_credentialTimer == null)
				{
					_credentialTimer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, new TimeSpan(0, 0, ttltimeout));
					_credentialTimer.Expired += new System.EventHandler(CredentialTimerExpired);
					_credentialTimer.Start();
				}
				else
				{
					_credentialTimer.Reset(new TimeSpan(0, 0, ttltimeout));
				}
				log.Info("\'{0}\' successfully got edge credentials", this.UserEndpoint.OwnerUri);
				reqResult.SetAsCompleted(serverCredentials, false);
			}

			/// <summary>Credential timer expired.</summary>
			/// <param name="sender">The sender.</param>
			/// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
			private void CredentialTimerExpired(object sender, System.EventArgs e)
			{
				TimerItem ti = sender as TimerItem;
				ti.Stop();
				ti.Expired -= new System.EventHandler(CredentialTimerExpired);
				_credentialTimer = null;
				_cachedCredentials = null;
				// Only refresh credentials if we have previously returned them.
				if (!_refreshRequired)
				{
					log.Info("\'{0}\' not refreshing expired edge credentials", this.UserEndpoint.OwnerUri);
					return;
				}
				try
				{
					log.Info("\'{0}\' starting edge credentials refresh", this.UserEndpoint.OwnerUri);
					BeginGetCredentials(new AsyncCallback(GetCredentialsCompleted), null);
				}
				catch (Exception exc)
				{
					log.WarnException("MRAS refresh BeginGetCredentials error", exc);
					return;
				}
			}

			/// <summary>After credential refresh from timer </summary>
			/// <param name="ar"></param>
			private void GetCredentialsCompleted(IAsyncResult ar)
			{
				try
				{
					EndGetCredentials(ar);
				}
				catch (Exception exc)
				{
					log.WarnException("MRAS refresh EndGetCredentials error", exc);
					return;
				}
			}
		}
	}
}
namespace Tordalor {
	namespace Ice {
		namespace Serialization {
			using System.Xml.Serialization;
			
			[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
			[System.SerializableAttribute()]
			[System.Diagnostics.DebuggerStepThroughAttribute()]
			[System.ComponentModel.DesignerCategoryAttribute("code")]
			[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp")]
			[System.Xml.Serialization.XmlRootAttribute("request", Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp", IsNullable=false)]
			public class requestType {
				
				private credentialsRequestType[] credentialsRequestField;
				
				private string requestIDField;
				
				private string versionField;
				
				private string toField;
				
				private string fromField;
				
				private routeType routeField;
				
				public requestType() {
					this.routeField = routeType.loadbalanced;
				}
				
				[System.Xml.Serialization.XmlElementAttribute("credentialsRequest")]
				public credentialsRequestType[] credentialsRequest {
					get {
						return this.credentialsRequestField;
					}
					set {
						this.credentialsRequestField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string requestID {
					get {
						return this.requestIDField;
					}
					set {
						this.requestIDField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string version {
					get {
						return this.versionField;
					}
					set {
						this.versionField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
				public string to {
					get {
						return this.toField;
					}
					set {
						this.toField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
				public string from {
					get {
						return this.fromField;
					}
					set {
						this.fromField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				[System.ComponentModel.DefaultValueAttribute(routeType.loadbalanced)]
				public routeType route {
					get {
						return this.routeField;
					}
					set {
						this.routeField = value;
					}
				}
			}
			
			[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
			[System.SerializableAttribute()]
			[System.Diagnostics.DebuggerStepThroughAttribute()]
			[System.ComponentModel.DesignerCategoryAttribute("code")]
			[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp")]
			public class credentialsRequestType {
				
				private string identityField;
				
				private locationType locationField;
				
				private bool locationFieldSpecified;
				
				private string durationField;
				
				private string credentialsRequestIDField;
				
				public string identity {
					get {
						return this.identityField;
					}
					set {
						this.identityField = value;
					}
				}
				
				public locationType location {
					get {
						return this.locationField;
					}
					set {
						this.locationField = value;
					}
				}
				
				[System.Xml.Serialization.XmlIgnoreAttribute()]
				public bool locationSpecified {
					get {
						return this.locationFieldSpecified;
					}
					set {
						this.locationFieldSpecified = value;
					}
				}
				
				[System.Xml.Serialization.XmlElementAttribute(DataType="positiveInteger")]
				public string duration {
					get {
						return this.durationField;
					}
					set {
						this.durationField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string credentialsRequestID {
					get {
						return this.credentialsRequestIDField;
					}
					set {
						this.credentialsRequestIDField = value;
					}
				}
			}
			
			[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
			[System.SerializableAttribute()]
			[System.Diagnostics.DebuggerStepThroughAttribute()]
			[System.ComponentModel.DesignerCategoryAttribute("code")]
			[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp")]
			public class mediaRelayType {
				
				private locationType locationField;
				
				private string itemField;
				
				private ItemChoiceType itemElementNameField;
				
				private ushort udpPortField;
				
				private bool udpPortFieldSpecified;
				
				private ushort tcpPortField;
				
				private bool tcpPortFieldSpecified;
				
				public locationType location {
					get {
						return this.locationField;
					}
					set {
						this.locationField = value;
					}
				}
				
				[System.Xml.Serialization.XmlElementAttribute("directIPAddress", typeof(string))]
				[System.Xml.Serialization.XmlElementAttribute("hostName", typeof(string))]
				[System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemElementName")]
				public string Item {
					get {
						return this.itemField;
					}
					set {
						this.itemField = value;
					}
				}
				
				[System.Xml.Serialization.XmlIgnoreAttribute()]
				public ItemChoiceType ItemElementName {
					get {
						return this.itemElementNameField;
					}
					set {
						this.itemElementNameField = value;
					}
				}
				
				public ushort udpPort {
					get {
						return this.udpPortField;
					}
					set {
						this.udpPortField = value;
					}
				}
				
				[System.Xml.Serialization.XmlIgnoreAttribute()]
				public bool udpPortSpecified {
					get {
						return this.udpPortFieldSpecified;
					}
					set {
						this.udpPortFieldSpecified = value;
					}
				}
				
				public ushort tcpPort {
					get {
						return this.tcpPortField;
					}
					set {
						this.tcpPortField = value;
					}
				}
				
				[System.Xml.Serialization.XmlIgnoreAttribute()]
				public bool tcpPortSpecified {
					get {
						return this.tcpPortFieldSpecified;
					}
					set {
						this.tcpPortFieldSpecified = value;
					}
				}
			}
			
			[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
			[System.SerializableAttribute()]
			[System.Diagnostics.DebuggerStepThroughAttribute()]
			[System.ComponentModel.DesignerCategoryAttribute("code")]
			[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp")]
			public class credentialsType {
				
				private string usernameField;
				
				private string passwordField;
				
				private string durationField;
				
				private string realmField;
				
				public string username {
					get {
						return this.usernameField;
					}
					set {
						this.usernameField = value;
					}
				}
				
				public string password {
					get {
						return this.passwordField;
					}
					set {
						this.passwordField = value;
					}
				}
				
				[System.Xml.Serialization.XmlElementAttribute(DataType="positiveInteger")]
				public string duration {
					get {
						return this.durationField;
					}
					set {
						this.durationField = value;
					}
				}
				
				public string realm {
					get {
						return this.realmField;
					}
					set {
						this.realmField = value;
					}
				}
			}
			
			[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
			[System.SerializableAttribute()]
			[System.Diagnostics.DebuggerStepThroughAttribute()]
			[System.ComponentModel.DesignerCategoryAttribute("code")]
			[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp")]
			public class credentialsResponseType {
				
				private credentialsType credentialsField;
				
				private mediaRelayType[] mediaRelayListField;
				
				private string credentialsRequestIDField;
				
				public credentialsType credentials {
					get {
						return this.credentialsField;
					}
					set {
						this.credentialsField = value;
					}
				}
				
				[System.Xml.Serialization.XmlArrayItemAttribute("mediaRelay", IsNullable=false)]
				public mediaRelayType[] mediaRelayList {
					get {
						return this.mediaRelayListField;
					}
					set {
						this.mediaRelayListField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string credentialsRequestID {
					get {
						return this.credentialsRequestIDField;
					}
					set {
						this.credentialsRequestIDField = value;
					}
				}
			}
			
			[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
			[System.SerializableAttribute()]
			[System.Diagnostics.DebuggerStepThroughAttribute()]
			[System.ComponentModel.DesignerCategoryAttribute("code")]
			[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp")]
			[System.Xml.Serialization.XmlRootAttribute("response", Namespace="http://schemas.microsoft.com/2006/09/sip/mrasp", IsNullable=false)]
			public class responseType {
				
				private credentialsResponseType[] credentialsResponseField;
				
				private string requestIDField;
				
				private string versionField;
				
				private string serverVersionField;
				
				private string toField;
				
				private string fromField;
				
				private reasonPhraseType reasonPhraseField;
				
				[System.Xml.Serialization.XmlElementAttribute("credentialsResponse")]
				public credentialsResponseType[] credentialsResponse {
					get {
						return this.credentialsResponseField;
					}
					set {
						this.credentialsResponseField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string requestID {
					get {
						return this.requestIDField;
					}
					set {
						this.requestIDField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string version {
					get {
						return this.versionField;
					}
					set {
						this.versionField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public string serverVersion {
					get {
						return this.serverVersionField;
					}
					set {
						this.serverVersionField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
				public string to {
					get {
						return this.toField;
					}
					set {
						this.toField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
				public string from {
					get {
						return this.fromField;
					}
					set {
						this.fromField = value;
					}
				}
				
				[System.Xml.Serialization.XmlAttributeAttribute()]
				public reasonPhraseType reasonPhrase {
					get {
						return this.reasonPhraseField;
					}
					set {
						this.reasonPhraseField = value;
					}
				}
			}
		}
	}
}
namespace Tordalor {
	namespace HttpApi {
		using System;
		using System.Collections.Generic;
		using System.Linq;
		using System.Text;
		using System.Net;
		
		public class AdminApiFailResults
		{
			
			private int _code;

			private string _msg;
			
			/// <summary>
			/// 错误代码
			/// </summary>
			
			public int Code { get {
					return this._code;
				}}

			/// <summary>
			/// 错误提示信息
			/// </summary>
			
			public string Msg { get {
					return this._msg;
				}}

			// 构造函数

			public AdminApiFailResults(int code, string msg)
			{
				this._code = code;
				this._msg = msg;
			}
		}

		public class UrlUserPassword
		{
			
			public string Url { get; private set; }
			
			public string User { get; private set; }
			
			public string Password { get; private set; }
			
			public NetworkCredential Credential { get; private set; }
			
			public UrlUserPassword(string url, string user, string password)
			{
				Url = url;
				User = user;
				Password = password;
				if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password)) {
					Credential = new NetworkCredential(user, password);
				}
			}
		}
	}
}
