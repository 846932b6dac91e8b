/*
 * Groups a charge row, its medical item, the item's charge lines and an apply number, so
 * SaveChargeData can write them together.
 */
using System.Collections.Generic;
using IxviTra.Adapter.ReceiveToSIModel;


namespace IxviTra.Adapter.BizComponent.OML
{
    class ChargeTemp
    {
        public MedChargeEntity MedCharge { get; set; }

        public MedItemEntity MedItem { get; set; }

        public IEnumerable<MedItemChargeEntity> List { get; set; }

        public string ApplyNo { get; set; }
    }
}
