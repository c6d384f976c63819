using System;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace Tordalor.PresenceApi.Serialization
{
	[XmlType(IncludeInSchema = false, Namespace = "http://schemas.microsoft.com/2006/09/sip/device")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	public enum ItemsChoiceType
	{
		CCCP,
		applicationSharing,
		breakthrough,
		calendar,
		containerIntegrity,
		contentNativeFile,
		contentPoll,
		contentPowerPoint,
		contentWhiteboard,
		gifInk,
		isfInk,
		remoteCallControl,
		text,
		ucs,
		video,
		voice,
	}

	[XmlType(TypeName = "group-action-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	public enum groupactiontype
	{
		extend,
		replace,
		noring,
	}

	[XmlType(TypeName = "group-attributes-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	[Flags]
	public enum groupattributestype
	{
		@private = 1,
		diversion = 2,
	}

	[XmlType(TypeName = "group-class-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	public enum groupclasstype
	{
		registered,
		primary,
		secondary,
	}

	[XmlType(TypeName = "group-scenario-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	public enum groupscenariotype
	{
		team,
		delegation,
		forwarding,
	}

	[XmlType(TypeName = "day-of-week-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	public enum dayofweektype
	{
		sun,
		mon,
		tue,
		wed,
		thu,
		fri,
		sat,
	}

	[XmlType(TypeName = "notify-event-name-type", Namespace = "http://schemas.microsoft.com/02/2006/sip/routing")]
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable]
	[Flags]
	public enum notifyeventnametype
	{
		missed = 1,
		answered = 2,
		forbidden = 4,
	}
}
