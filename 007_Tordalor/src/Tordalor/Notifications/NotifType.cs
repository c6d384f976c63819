using System.Xml.Serialization;

namespace Tordalor.Notifications
{
	/// <summary>
	/// Defines the type of notification returned from an RDS query
	/// </summary>
	public enum NotifType
	{
		/// <summary>
		/// Unknown and unsupported notification type
		/// </summary>
		[XmlEnum("unknown")]
		Unknown = 0,
		/// <summary>
		/// Notification contains a presence change
		/// </summary>
		[XmlEnum("presenceNotif")]
		PresenceNotif = 1,
		/// <summary>
		/// Notification indicates the target has 'deleted' the subscription
		/// Typically used utilized when the target has become unreachable.
		/// </summary>
		[XmlEnum("targetTerminated")]
		TargetTerminated = 2,
		/// <summary>
		/// Notification is a result of an async operation being performed (Add-Remove)
		/// </summary>
		[XmlEnum("asyncResult")]
		AsyncResult = 3,
		/// <summary>
		/// Notification is a response to a request for a contactlist (GetContactList())
		/// </summary>
		[XmlEnum("contactList")]
		ContactList = 4,
		/// <summary>
		/// Notification indicates the endpoint deleted the subscription
		/// </summary>
		[XmlEnum("userTerminated")]
		UserTerminated = 5,
		/// <summary>
		/// Notification indicates the subscription has expired.
		/// </summary>
		[XmlEnum("userExpired")]
		UserExpired = 6,
		/// <summary>
		/// Notification contains an instant message.
		/// </summary>
		[XmlEnum("instantMessageReceived")]
		InstantMessageReceived = 7,
		/// <summary>
		/// Notification is response to a request for contact information (GetContactInformation())
		/// </summary>
		[XmlEnum("contactInfo")]
		ContactInfo = 8
	}
}
