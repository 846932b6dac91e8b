/*
 * Base for components that process one parsed HL7 message against the Database in ctx.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using NHapi.Base.Model;

namespace IxviTra.Adapter.BizComponent.Base
{
    public abstract class BaseBizComponent
    {
        public Database ctx { get; set; }

        public abstract string DoProcess(IMessage m);
    }
}
