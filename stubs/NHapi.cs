// Stand-in for NHapi (the HL7 v2.4 model and its PipeParser), which no registry here serves.
// It holds only what IxviTra.Adapter calls: an OML^O21 message parsed from pipe-delimited text into
// its groups, segments and datatypes, and the ORL^O22 that the adapter builds. An empty field or
// component reads as null; a repetition or group the message lacks reads as an empty one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NHapi.Base.Model;
using NHapi.Model.V24.Datatype;
using NHapi.Model.V24.Group;
using NHapi.Model.V24.Message;
using NHapi.Model.V24.Segment;

namespace NHapi.Base.Model
{
    public interface IMessage
    {
    }

    public abstract class AbstractGroup
    {
        // Asking for a repetition past the last adds empty ones up to it.
        protected static T Get<T>(List<T> repetitions, int rep) where T : new()
        {
            // Unlike NHapi, which throws an HL7Exception when rep is past the next new repetition,
            // this stub fills the gap with empty repetitions and never fails.
            while (repetitions.Count <= rep)
                repetitions.Add(new T());
            return repetitions[rep];
        }
    }
}

namespace NHapi.Base.Parser
{
    public class PipeParser
    {
        public IMessage Parse(string message)
        {
            var segments = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('|')).ToList();
            // MSH-1 is the field separator itself, so MSH-n is piece n-1 of the split (MSH-9 is piece 8)
            var type = segments.Count > 0 && segments[0][0] == "MSH" && segments[0].Length > 8
                ? string.Join("^", segments[0][8].Split('^').Take(2)) : "";
            // NHapi's PipeParser parses any message type its model covers. This stub rejects
            // everything but OML^O21 with NotSupportedException.
            if (type != "OML^O21")
                throw new NotSupportedException("Only OML^O21 messages are parsed, not '" + type + "'");

            var oml = new OML_O21();
            var general = oml.GetORDER_GENERAL(0);
            OML_O21_ORDER order = null;
            foreach (var fields in segments)
            {
                switch (fields[0])
                {
                    case "PID": oml.PATIENT.PID = new PID(fields); break;
                    case "PV1": oml.PATIENT.PATIENT_VISIT.PV1 = new PV1(fields); break;
                    case "ORC":
                        order = general.GetORDER(general.ORDERRepetitionsUsed);
                        order.ORC = new ORC(fields);
                        break;
                    // an OBR or OBX belongs to the ORDER that the last ORC opened
                    case "OBR": (order ??= general.GetORDER(0)).OBSERVATION_REQUEST.OBR = new OBR(fields); break;
                    case "OBX":
                        var request = (order ??= general.GetORDER(0)).OBSERVATION_REQUEST;
                        request.GetOBSERVATION(request.OBSERVATIONRepetitionsUsed).OBX = new OBX(fields);
                        break;
                }
            }
            return oml;
        }
    }
}

namespace NHapi.Model.V24.Datatype
{
    public class Primitive
    {
        public Primitive(string value)
        {
            Value = value == "" ? null : value;
        }

        public string Value { get; set; }

        public DateTime GetAsDate()
        {
            // Only 12- and 14-digit timestamps with no fraction or offset parse here; any other
            // form, or a null Value, throws. NHapi's timestamp types also accept other precisions.
            return DateTime.ParseExact(Value, new[] { "yyyyMMddHHmm", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }

    public abstract class Composite
    {
        private readonly string[] parts;

        protected Composite(string text, char separator)
        {
            parts = (text ?? "").Split(separator);
        }

        protected string Part(int position)
        {
            return position <= parts.Length ? parts[position - 1] : null;
        }
    }

    public class CX : Composite
    {
        public CX(string text) : base(text, '^') { ID = new Primitive(Part(1)); }

        public Primitive ID { get; }
    }

    public class EI : Composite
    {
        public EI(string text) : base(text, '^')
        {
            EntityIdentifier = new Primitive(Part(1));
            UniversalID = new Primitive(Part(3));
        }

        public Primitive EntityIdentifier { get; }

        public Primitive UniversalID { get; }
    }

    public class TS : Composite
    {
        public TS(string text) : base(text, '^') { TimeOfAnEvent = new Primitive(Part(1)); }

        public Primitive TimeOfAnEvent { get; }
    }

    public class CE : Composite
    {
        public CE(string text) : base(text, '^')
        {
            Identifier = new Primitive(Part(1));
            Text = new Primitive(Part(2));
        }

        public Primitive Identifier { get; }

        public Primitive Text { get; }
    }

    // XCN, and with '&' as separator the CNN that stands as the name of an NDL
    public class XCN : Composite
    {
        public XCN(string text, char separator = '^') : base(text, separator)
        {
            IDNumber = new Primitive(Part(1));
            GivenName = new Primitive(Part(3));
        }

        public Primitive IDNumber { get; }

        public Primitive GivenName { get; }
    }

    public class NDL : Composite
    {
        public NDL(string text) : base(text, '^') { Name = new XCN(Part(1), '&'); }

        public XCN Name { get; }
    }
}

namespace NHapi.Model.V24.Segment
{
    public abstract class AbstractSegment
    {
        private readonly string[] fields;

        protected AbstractSegment(string[] fields)
        {
            this.fields = fields ?? new string[0];
        }

        // position counts from the segment's name; repetitions are split on '~'
        protected string Field(int position, int rep = 0)
        {
            var repetitions = position < fields.Length ? fields[position].Split('~') : new string[0];
            return rep < repetitions.Length ? repetitions[rep] : null;
        }
    }

    public class PID : AbstractSegment
    {
        public PID(string[] fields = null) : base(fields) { }

        public CX GetPatientIdentifierList(int rep) { return new CX(Field(3, rep)); }
    }

    public class PV1 : AbstractSegment
    {
        public PV1(string[] fields = null) : base(fields)
        {
            PatientClass = new Primitive(Field(2));
            VisitNumber = new CX(Field(19));
        }

        public Primitive PatientClass { get; }

        public CX VisitNumber { get; }
    }

    public class ORC : AbstractSegment
    {
        public ORC(string[] fields = null) : base(fields)
        {
            OrderControl = new Primitive(Field(1));
            PlacerOrderNumber = new EI(Field(2));
            OrderStatus = new Primitive(Field(5));
            DateTimeOfTransaction = new TS(Field(9));
            AdvancedBeneficiaryNoticeCode = new CE(Field(20));
        }

        public Primitive OrderControl { get; }

        public EI PlacerOrderNumber { get; }

        public Primitive OrderStatus { get; }

        public TS DateTimeOfTransaction { get; }

        public CE AdvancedBeneficiaryNoticeCode { get; }

        public XCN GetOrderingProvider(int rep) { return new XCN(Field(12, rep)); }

        public XCN GetActionBy(int rep) { return new XCN(Field(19, rep)); }
    }

    public class OBR : AbstractSegment
    {
        public OBR(string[] fields = null) : base(fields) { DangerCode = new CE(Field(12)); }

        public CE DangerCode { get; }

        public XCN GetCollectorIdentifier(int rep) { return new XCN(Field(10, rep)); }

        public NDL GetTechnician(int rep) { return new NDL(Field(34, rep)); }

        public NDL GetTranscriptionist(int rep) { return new NDL(Field(35, rep)); }
    }

    public class OBX : AbstractSegment
    {
        public OBX(string[] fields = null) : base(fields) { }
    }
}

namespace NHapi.Model.V24.Group
{
    public class OML_O21_PATIENT
    {
        public PID PID { get; internal set; } = new PID();

        public OML_O21_PATIENT_VISIT PATIENT_VISIT { get; } = new OML_O21_PATIENT_VISIT();
    }

    public class OML_O21_PATIENT_VISIT
    {
        public PV1 PV1 { get; internal set; } = new PV1();
    }

    public class OML_O21_ORDER_GENERAL : AbstractGroup
    {
        private readonly List<OML_O21_ORDER> orders = new List<OML_O21_ORDER>();

        public int ORDERRepetitionsUsed => orders.Count;

        public OML_O21_ORDER GetORDER(int rep) { return Get(orders, rep); }
    }

    public class OML_O21_ORDER
    {
        public ORC ORC { get; internal set; } = new ORC();

        public OML_O21_OBSERVATION_REQUEST OBSERVATION_REQUEST { get; } = new OML_O21_OBSERVATION_REQUEST();
    }

    public class OML_O21_OBSERVATION_REQUEST : AbstractGroup
    {
        private readonly List<OML_O21_OBSERVATION> observations = new List<OML_O21_OBSERVATION>();

        public OBR OBR { get; internal set; } = new OBR();

        public int OBSERVATIONRepetitionsUsed => observations.Count;

        public OML_O21_OBSERVATION GetOBSERVATION(int rep) { return Get(observations, rep); }
    }

    public class OML_O21_OBSERVATION
    {
        public OBX OBX { get; internal set; } = new OBX();
    }

    public class ORL_O22_RESPONSE
    {
        public ORL_O22_PATIENT PATIENT { get; } = new ORL_O22_PATIENT();
    }

    public class ORL_O22_PATIENT : AbstractGroup
    {
        private readonly List<ORL_O22_GENERAL_ORDER> generalOrders = new List<ORL_O22_GENERAL_ORDER>();

        public ORL_O22_GENERAL_ORDER GetGENERAL_ORDER(int rep) { return Get(generalOrders, rep); }
    }

    public class ORL_O22_GENERAL_ORDER : AbstractGroup
    {
        private readonly List<ORL_O22_ORDER> orders = new List<ORL_O22_ORDER>();

        public ORL_O22_ORDER GetORDER(int rep) { return Get(orders, rep); }
    }

    public class ORL_O22_ORDER
    {
        public ORC ORC { get; } = new ORC();
    }
}

namespace NHapi.Model.V24.Message
{
    public class OML_O21 : AbstractGroup, IMessage
    {
        private readonly List<OML_O21_ORDER_GENERAL> orderGenerals = new List<OML_O21_ORDER_GENERAL>();

        public OML_O21_PATIENT PATIENT { get; } = new OML_O21_PATIENT();

        public OML_O21_ORDER_GENERAL GetORDER_GENERAL(int rep) { return Get(orderGenerals, rep); }
    }

    public class ORL_O22 : IMessage
    {
        public ORL_O22_RESPONSE RESPONSE { get; } = new ORL_O22_RESPONSE();
    }
}
