/*
 * Builds device presence data for an owner URI, in which text (instant messaging) is the only
 * capability that can be turned on. The constructor fills a serializable deviceType.
 * GetDevicePresence composes similar device XML by hand and wraps it in a CustomPresenceCategory
 * named "device".
 */
using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using Tordalor.PresenceApi;
using Tordalor.PresenceApi.Serialization;
using System;

namespace Tordalor.PresenceApi
{
  class DevicePresence
  {
    private static Logger log = LogManager.GetCurrentClassLogger();
    
    public deviceType DeviceType { get; private set; }
    public string OwnerUri { get; private set; }
    
    public DevicePresence(string ownerUri, bool imEnabled) {
      OwnerUri = ownerUri;
      DeviceType = new deviceType() {
        endpointId = ownerUri,
        machineName = Environment.MachineName,
        timezone = DateTime.Now,
      };
      // ItemsElementName and Items are paired by position: text gets textCaps, while video, voice
      // and application sharing get the all-false defaultCaps.
      capabilitiesType capTypes = new capabilitiesType() {
        uri = ownerUri,
        ItemsElementName = new ItemsChoiceType[] { ItemsChoiceType.text, ItemsChoiceType.video, ItemsChoiceType.voice, ItemsChoiceType.applicationSharing }
      };
      capabilityType textCaps = new capabilityType() {
        render = imEnabled,
        renderSpecified = true,
        capture = imEnabled,
        captureSpecified = true
      };
      capabilityType defaultCaps = new capabilityType() {
        render = false,
        renderSpecified = true,
        capture = false,
        captureSpecified = true
      };
      capTypes.Items = new capabilityType[] { textCaps, defaultCaps, defaultCaps, defaultCaps };
        DeviceType.capabilities = new capabilitiesType[] { capTypes };
    }

    /// <summary>
    /// Uses its own imEnabled argument and does not read DeviceType, so the result can differ from
    /// the constructor's setting; the timezone is a fixed string. Returns null if building either
    /// the XML or the category throws, so callers must handle null.
    /// </summary>
    public CustomPresenceCategory GetDevicePresence(bool imEnabled) {
      string deviceXml;
      try {
        deviceXml = string.Format(@"<device xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" endpointId=""{0}"" xmlns=""http://schemas.microsoft.com/2006/09/sip/device"">" +
          @"<capabilities uri=""{1}""><applicationSharing render=""false"" capture=""false"" /><voice render=""false"" capture=""false"" /><text render=""{2}"" capture=""{3}"" /><video render=""false"" capture=""false"" /></capabilities>" +
          @"<timezone>00:00:00.0000000+00:00</timezone><machineName>{4}</machineName></device>", OwnerUri, OwnerUri, imEnabled? "true":"false", imEnabled? "true":"false", Environment.MachineName);
      }
      catch (Exception ex) {
        log.Warn("Error serializing device XML", ex);
        return null;
      }
      try {
        return new CustomPresenceCategory("device", deviceXml);
      }
      catch (Exception ex) {
        log.Warn("Error creating device CustomPresenceCategory", ex);
        return null;
      }
    }
  }
}
