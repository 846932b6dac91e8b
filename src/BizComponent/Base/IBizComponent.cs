/*
 * Contract for turning one parsed HL7 message into a string result.
 */
using NHapi.Base.Model;

namespace IxviTra.Adapter.BizComponent.Base
{
    public interface IBizComponent
    {
        string DoProcess(IMessage m);
    }
}
