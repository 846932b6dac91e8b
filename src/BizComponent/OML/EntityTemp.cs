/*
 * Groups a MedOrderEntity, a MedItemEntity and a LabApplyEntity in one object.
 */
using IxviTra.Adapter.ReceiveToSIModel;


namespace IxviTra.Adapter.BizComponent.OML
{
    class EntityTemp
    {
        public MedOrderEntity MedOrder { get; set; }

        public MedItemEntity MedItem { get; set; }

        public LabApplyEntity LabApply { get; set; }
    }
}
