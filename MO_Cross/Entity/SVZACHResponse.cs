/*
 * Maps a SOAP message onto types for XmlSerializer along the chain Envelope, Body,
 * GetResponseResponse, ResponseMessage, Response, SenderProvidedResponseData,
 * MessagePrimaryContent and SVZACHResponse. In SVZACHResponse, the repeated ВыборЗач elements
 * become an ENPResponse array. The serializer matches elements by name and namespace and ignores
 * anything it does not match, so every name and namespace here must equal the incoming XML
 * exactly. Sender, Recipient and MessageMetadata are declared alongside but not reached from
 * Envelope.
 */
using System;
using System.Xml.Serialization;

namespace MO_Cross.Entity;

/// <summary>
/// This XmlRoot applies only when SVZACHResponse is deserialized as a document root. When it is
/// nested, the XmlElement attribute on MessagePrimaryContent.SVZACHResponse supplies the namespace.
/// </summary>
[XmlRoot("SVZACHResponse", Namespace = "urn://x-artefacts-fns-svzach/root/310-83/4.0.0")]
public class SVZACHResponse
{
    [XmlAttribute("ИдЗапрос")]
    public string RequestID { get; set; }

    [XmlAttribute("ИдОтвет")]
    public string ResponseID { get; set; }

    [XmlAttribute("УРНУч")]
    public string RegNumber { get; set; }

    /// <summary>
    /// These are non-nullable: a missing attribute leaves DateTime.MinValue or 0 rather than null.
    /// Text that is not a valid xs:dateTime makes deserialization throw.
    /// </summary>
    [XmlAttribute("ДатаВрОтв")]
    public DateTime RequestDateTime { get; set; }

    [XmlAttribute("ПорНом")]
    public int MessageNumber { get; set; }

    [XmlAttribute("КолСообщ")]
    public int MessageCount { get; set; }

    [XmlElement("ВыборЗач")]
    public ENPResponse[] ENPResponse { get; set; }
}

public class ENPResponse
{
    [XmlAttribute("НаимПлат")]
    public string Naim { get; set; }

    [XmlAttribute("ИННЮЛ")]
    public string INN { get; set; }

    [XmlAttribute("КПП")]
    public string KPP { get; set; }

    /// <summary>
    /// Parsed with invariant XML rules, so the decimal separator must be a point whatever the
    /// machine culture.
    /// </summary>
    [XmlAttribute("СумЗач")]
    public double Summ { get; set; }

    /// <summary>
    /// Non-nullable here, whereas ENP.Date is DateTime?, so copying into ENP always yields a value.
    /// </summary>
    [XmlAttribute("ДатаЗач")]
    public DateTime Date { get; set; }

    [XmlAttribute("ОКТМО")]
    public string OKTMO { get; set; }

    [XmlAttribute("ИННАДБ")]
    public string INNAdb { get; set; }

    [XmlAttribute("КППАДБ")]
    public string KPPAdb { get; set; }

    [XmlAttribute("КБК")]
    public string KBK { get; set; }
}

[XmlRoot(ElementName = "MessagePrimaryContent")]
public class MessagePrimaryContent
{
    [XmlElement(ElementName = "SVZACHResponse", Namespace = "urn://x-artefacts-fns-svzach/root/310-83/4.0.0")]
    public SVZACHResponse SVZACHResponse { get; set; }
}

[XmlRoot(ElementName = "SenderProvidedResponseData")]
public class SenderProvidedResponseData
{
    [XmlElement(ElementName = "MessageID")]
    public string MessageID { get; set; }
    [XmlElement(ElementName = "To")]
    public string To { get; set; }
    /// <summary>
    /// This child sits in a different namespace from MessageID and To, so without this namespace
    /// declared it would not be matched.
    /// </summary>
    [XmlElement(ElementName = "MessagePrimaryContent", Namespace = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/basic/1.2")]
    public MessagePrimaryContent MessagePrimaryContent { get; set; }
    [XmlAttribute(AttributeName = "Id")]
    public string Id { get; set; }
    /// <summary>
    /// Collects any loose text directly inside this element, alongside its child elements.
    /// </summary>
    [XmlText]
    public string Text { get; set; }
}

[XmlRoot(ElementName = "Sender")]
public class Sender
{
    [XmlElement(ElementName = "Mnemonic")]
    public string Mnemonic { get; set; }
}

[XmlRoot(ElementName = "Recipient")]
public class Recipient
{
    [XmlElement(ElementName = "Mnemonic")]
    public string Mnemonic { get; set; }
}

[XmlRoot(ElementName = "MessageMetadata")]
public class MessageMetadata
{
    [XmlElement(ElementName = "MessageId")]
    public string MessageId { get; set; }
    [XmlElement(ElementName = "MessageType")]
    public string MessageType { get; set; }
    [XmlElement(ElementName = "Sender")]
    public Sender Sender { get; set; }
    [XmlElement(ElementName = "SendingTimestamp")]
    public DateTime SendingTimestamp { get; set; }
    [XmlElement(ElementName = "Recipient")]
    public Recipient Recipient { get; set; }
    [XmlElement(ElementName = "DeliveryTimestamp")]
    public DateTime DeliveryTimestamp { get; set; }
    [XmlElement(ElementName = "Status")]
    public string Status { get; set; }
}

/// <summary>
/// The SOAP 1.1 envelope namespace; an envelope in any other namespace does not match this root.
/// </summary>
[XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
public class Envelope
{
    [XmlElement(ElementName = "Body")]
    public Body Body { get; set; }
}

public class Body
{
    /// <summary>
    /// XmlRoot on GetResponseResponse is ignored when it is reached as a member, so this
    /// attribute's name and namespace are the ones that count.
    /// </summary>
    [XmlElement(ElementName = "GetResponseResponse", Namespace = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.2")]
    public GetResponseResponse GetResponseResponse { get; set; }
}

[XmlRoot(ElementName = "GetResponseResponse", Namespace = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.2")]
public class GetResponseResponse
{
    [XmlElement(ElementName = "ResponseMessage")]
    public ResponseMessage ResponseMessage { get; set; }
}

[XmlRoot(ElementName = "ResponseMessage", Namespace = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.2")]
public class ResponseMessage
{
    [XmlElement(ElementName = "Response")]
    public Response Response { get; set; }
}

public class Response
{
    [XmlElement(ElementName = "SenderProvidedResponseData")]
    public SenderProvidedResponseData SenderProvidedResponseData { get; set; }
}
