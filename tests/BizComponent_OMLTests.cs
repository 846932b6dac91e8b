/*
 * Drives BizComponent_OML through IBizComponent with OML^O21 messages built in Process, then
 * checks the MedItem, LabApply, MedCharge and MedItemCharge rows it wrote. Each case is picked by
 * the ORC order control and order status pair. A handled pair returns an empty string, a pair left
 * alone returns a fixed text, and bad item numbers or a missing charge row throw. Seeded ids carry
 * the per-test key, so tests sharing one database read only their own rows.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using IxviTra.Adapter.BizComponent.Base;
using IxviTra.Adapter.BizComponent.OML;
using Microsoft.Practices.EnterpriseLibrary.Data;
using NHapi.Base.Parser;
using Xunit;

namespace IxviTra.Adapter.Tests
{
    // Each test puts in the rows it needs under its own key, runs one message the program's way, and reads the rows back.
    public class BizComponent_OMLTests
    {
        /// <summary>
        /// The ORC time 202612111030 reads back as this text, because invariant-culture
        /// Convert.ToString of a DateTime gives MM/dd/yyyy HH:mm:ss.
        /// </summary>
        private const string Time = "12/11/2026 10:30:00";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets ten fresh hex characters to
        /// suffix its ids.
        /// </summary>
        private readonly string key = Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly Database db = Program.CreateDatabase();
        private readonly IBizComponent component;

        public BizComponent_OMLTests()
        {
            // The component writes through the same Database the test later reads from.
            component = new BizComponent_OML { ctx = db };
        }

        // an inpatient visit with one order of items I1, I2 ...: each has a LabApply with barcode BAR+key and one uncharged MedItemCharge row
        private void Seed(int items = 1)
        {
            // The MedCodeSet value 3 and the item's InvLoc 5 reappear as FeeType and InvLoc in the
            // charge test's MedCharge row.
            Exec($"INSERT INTO VisitRecord VALUES ('V{key}', 'I', 'C{key}'); INSERT INTO InPatient VALUES ('V{key}', 'D1', 'W{key}', 'B{key}');" +
                $"INSERT INTO V_Ward VALUES ('W{key}', 'Ward 3'); INSERT INTO Bed VALUES ('B{key}', '301-2'); INSERT INTO MedCodeSet VALUES ('K{key}', 3);" +
                $"INSERT INTO MedOrder (OrderNo, VisitNo) VALUES ('O{key}', 'V{key}')");
            // Item i gets ItemNo I{i}+key, so Seed(2) gives I1key and I2key. Their LabApply rows
            // share barcode BAR+key, and each uncharged MedItemCharge row has a NULL ChargeNo.
            for (int i = 1; i <= items; i++)
                Exec($"INSERT INTO MedItem (ItemNo, OrderNo, ItemCode, TreatStatus, IsCharge, IsSelf, TotQty, MedType, InvNo, InvLoc)" +
                    $" VALUES ('I{i}{key}', 'O{key}', 'K{key}', 'N', 0, 0, 2, 1, 'INV', 5);" +
                    $"INSERT INTO LabApply (ApplyNo, ItemNo, BarCode) VALUES ('A{i}{key}', 'I{i}{key}', 'BAR{key}');" +
                    $"INSERT INTO MedItemCharge (ChargeID, ItemNo, IsCharge) VALUES ('C{i}{key}', 'I{i}{key}', 0)");
        }

        private string Process(string control, string status, string items = null, string patientClass = "I")
        {
            // PV1 carries the patient class and visit V+key. ORC carries the barcode, the
            // ';'-separated item list (default I1+key), the status, time, payer U01 and amount
            // 12.5. OBR's N01/Nurse and K01/Lab come back as user and division.
            var message = "MSH|^~\\&|LIS||HIS||20261211100000||OML^O21|1|P|2.4\r" +
                "PID|1||P1\r" +
                $"PV1|1|{patientClass}|||||||||||||||||V{key}\r" +
                $"ORC|{control}|BAR{key}^^{items ?? "I1" + key}|||{status}||||202612111030|||D01^^Doc|||||||U01^^Payer|^12.5\r" +
                "OBR|1|||||||||N01^^Nurse||K01^Lab\r";
            return component.DoProcess(new PipeParser().Parse(message));
        }

        private void Exec(string sql)
        {
            // Seed passes several ';'-separated statements as one command.
            db.ExecuteNonQuery(db.GetSqlStringCommand(sql));
        }

        // the first row's columns, joined by '|'
        private string Row(string sql)
        {
            // Disposing the reader also closes its connection.
            using (var reader = db.ExecuteReader(db.GetSqlStringCommand(sql)))
            {
                // A missing row fails here instead of at reading.
                Assert.True(reader.Read());
                // DBNull converts to "", so NULL columns show as empty fields, as in "98|0|||||".
                return string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader[i], CultureInfo.InvariantCulture)));
            }
        }

        private string Item(string columns)
        {
            // Reads item I1 and its LabApply only.
            return Row($"SELECT {columns} FROM MedItem i JOIN LabApply a ON a.ItemNo = i.ItemNo WHERE i.ItemNo = 'I1{key}'");
        }

        private void Received()
        {
            // Fakes an earlier receive, so the tests below can see these fields cleared.
            Exec($"UPDATE LabApply SET ReceiveFlag=1, ReceiveTime=NOW(), ReceiveUserId='R', ReceiveUserName='R', ReceiveDepartNo='R', ReceiveDepartName='R' WHERE ItemNo='I1{key}'");
        }

        /// <summary>
        /// Expected strings list values in these column orders.
        /// </summary>
        private const string Collection = "i.ExamStatus, i.LISBarcode, a.BarCode, a.CollectionTime, a.CollectionUserId, a.CollectionFlag, a.CollectionDivNo, a.CollectionDivName";
        private const string Receive = "a.ReceiveFlag, a.ReceiveTime, a.ReceiveUserId, a.ReceiveUserName, a.ReceiveDepartNo, a.ReceiveDepartName";

        [Fact]
        public void CollectionOfAnInpatientFindsLabApplyByBarCode()
        {
            Seed();
            Assert.Equal("", Process("SC", "SC"));
            // Inpatient collection gives ExamStatus 54 and leaves LISBarcode NULL.
            Assert.Equal($"54||BAR{key}|{Time}|N01|1|K01|Lab", Item(Collection));
        }

        [Fact]
        public void CollectionOfAnOutpatientSetsBarcodesAndFindsLabApplyByApplyNo()
        {
            Seed();
            // With the barcode gone, the outpatient path must still reach LabApply, and it writes
            // BAR+key into both barcode columns.
            Exec($"UPDATE LabApply SET BarCode=NULL WHERE ItemNo='I1{key}'");
            Assert.Equal("", Process("SC", "SC", patientClass: "O"));
            Assert.Equal($"|BAR{key}|BAR{key}|{Time}|N01|1|K01|Lab", Item(Collection));
        }

        [Fact]
        public void ReceiveSetsReceiveFields()
        {
            Seed();
            Assert.Equal("", Process("OK", "SC"));
            // OK with SC is a receive, giving ExamStatus 57.
            Assert.Equal($"57|1|{Time}|N01|Nurse|K01|Lab", Item("i.ExamStatus, " + Receive));
        }

        [Fact]
        public void RejectClearsReceive()
        {
            Seed();
            Received();
            Assert.Equal("", Process("CR", "DC"));
            // CR with DC gives 98 and clears every receive field.
            Assert.Equal("98|0|||||", Item("i.ExamStatus, " + Receive));
        }

        [Theory]
        [InlineData("UA", "DC")]
        [InlineData("OD", "CA")]
        public void UndoReceiveClearsReceiveAndSetsBack(string control, string status)
        {
            Seed();
            Received();
            Assert.Equal("", Process(control, status));
            // Both pairs end the same way: the receive is cleared and the back fields are set,
            // with K01 going to BackReason.
            Assert.Equal($"98|0||||||{Time}|N01|Nurse|K01|1", Item("i.ExamStatus, " + Receive + ", a.BackTime, a.BackUserId, a.BackUserName, a.BackReason, a.BackFlag"));
        }

        [Fact]
        public void StartOfTestingWritesNothing()
        {
            Seed();
            Assert.Equal("开始检验暂时不处理", Process("SC", "IP"));
            // The fixed text comes back while ExamStatus, flags and UpdateUser stay NULL.
            Assert.Equal($"|BAR{key}|||", Item("i.ExamStatus, a.BarCode, a.CollectionFlag, a.ReceiveFlag, i.UpdateUser"));
        }

        /// <summary>
        /// The ExamStatus left after a cancel depends on the flags: collected only gives 54, sent
        /// 56, packed 55, CollectionFlag NULL 53, and 0 leaves it NULL.
        /// </summary>
        [Theory]
        [InlineData("1", "NULL", "NULL", "54")]
        [InlineData("1", "NULL", "1", "56")]
        [InlineData("1", "1", "NULL", "55")]
        [InlineData("NULL", "NULL", "NULL", "53")]
        [InlineData("0", "NULL", "NULL", "")]
        public void CancelClearsReceiveAndTakesExamStatusFromFlags(string collectionFlag, string packFlag, string sendFlag, string examStatus)
        {
            Seed();
            Received();
            Exec($"UPDATE LabApply SET CollectionFlag={collectionFlag}, PackFlag={packFlag}, SendFlag={sendFlag} WHERE ItemNo='I1{key}'");
            Assert.Equal("", Process("OC", "DC"));
            Assert.Equal($"{examStatus}|0|||||", Item("i.ExamStatus, " + Receive));
        }

        [Fact]
        public void ChargeWritesMedChargeAndMarksItemCharged()
        {
            Seed();
            // NEXT VALUE advances the sequence, so the component's next draw should be one more
            // than the value read here.
            var chargeId = Convert.ToInt64(db.ExecuteScalar(CommandType.Text, "SELECT NEXT VALUE FOR Seq_MedCharge_ChargeID")) + 1;
            Assert.Equal("", Process("OK", "IP"));
            // The 12.5 from the ORC is stored with four decimals.
            Assert.Equal($"{chargeId}|V{key}|{Time}|12.5000|U01|3|5|1", Row($"SELECT ChargeID, VisitNo, ExecDate, FeePayAmt, ChargeUser, FeeType, InvLoc, IsCharge FROM MedCharge WHERE ItemNo='I1{key}'"));
            // The item is charged under that ChargeNo, and the LabApply and parent MedOrder flags
            // are set.
            Assert.Equal($"1|{chargeId}|U01|1|1|1", Item("i.IsCharge, i.ChargeNo, i.UpdateUser, a.ExecutableFlag, a.ChargeFlag, (SELECT ChargeFlag FROM MedOrder WHERE OrderNo = i.OrderNo)"));
            Assert.Equal($"{chargeId}|1|U01", Row($"SELECT ChargeNo, IsCharge, UpdateUserID FROM MedItemCharge WHERE ItemNo='I1{key}'"));
        }

        [Fact]
        public void ChargeWithNoUnchargedRowIsAnError()
        {
            Seed();
            // With a ChargeNo set, no uncharged row is left, so the call throws and no MedCharge
            // row is written.
            Exec($"UPDATE MedItemCharge SET ChargeNo='7' WHERE ItemNo='I1{key}'");
            Assert.Equal("未找到收费明细 ItemNo:I1" + key, Assert.Throws<Exception>(() => Process("OK", "IP")).Message);
            Assert.Equal("0", Row($"SELECT COUNT(*) FROM MedCharge WHERE ItemNo='I1{key}'"));
        }

        [Theory]
        [InlineData("I", "56|{0}|N01|Nurse|1")]
        [InlineData("O", "||||")]
        public void InTransitSetsSendFieldsOfAnInpatientOnly(string patientClass, string expected)
        {
            Seed();
            // SD with IP sets send fields and ExamStatus 56 for an inpatient, and leaves an
            // outpatient untouched.
            Assert.Equal("", Process("SD", "IP", patientClass: patientClass));
            Assert.Equal(string.Format(expected, Time), Item("i.ExamStatus, a.SendTime, a.SendUserId, a.SendUserName, a.SendFlag"));
        }

        [Fact]
        public void OtherCodesAreNotProcessed()
        {
            Seed();
            Assert.Equal("无处理代码", Process("XO", "CM"));
        }

        [Fact]
        public void EachItemNoOfTheOrderIsApplied()
        {
            Seed(2);
            // Items split on ';', and the trailing ';' adds no item. Each item gets 57, so the
            // ordered concat reads "57,57".
            Assert.Equal("", Process("OK", "SC", $"I1{key};I2{key};"));
            Assert.Equal("57,57", Row($"SELECT GROUP_CONCAT(ExamStatus ORDER BY ItemNo) FROM MedItem WHERE OrderNo='O{key}'"));
        }

        [Theory]
        [InlineData("", "ItemNo不能为空")]
        [InlineData("NO", "没有找到MediItem记录，itemNo:NO")]
        public void BadItemNoThrows(string items, string message)
        {
            Seed();
            // Record.Exception takes any exception type, and Contains allows text around the
            // message.
            Assert.Contains(message, Record.Exception(() => Process("SC", "SC", items)).Message);
        }
    }
}
