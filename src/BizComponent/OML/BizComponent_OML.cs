/*
 * Applies laboratory specimen events from an HL7 v2.4 OML^O21 message to the HealthCare database.
 * DoProcess picks one branch from the order control and order status codes of the first ORDER's
 * ORC. For every ORDER repetition and every item number listed in the placer order number, it
 * loads the item's records through DataFactory and builds parameterized UPDATE commands, or charge
 * records for the execute event. The queued work then runs together inside one new
 * TransactionScope, so nothing is written until every item has been read and prepared. An empty
 * string is returned when a branch has finished its writes; a non-empty message means the event is
 * not acted on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using IL.Common;
using IxviTra.Adapter.BizComponent.Base;
using IxviTra.Adapter.ReceiveToSIModel;
using NHapi.Base.Model;
using NHapi.Base.Parser;
using NHapi.Model.V24.Segment;
using NHapi.Model.V24.Message;
using System.Transactions;
namespace IxviTra.Adapter.BizComponent.OML
{
    /// <summary>
    /// Message handler used through BaseBizComponent and IBizComponent. It declares no fields of
    /// its own and passes the inherited ctx to every DataFactory and SqlDataAccess call.
    /// </summary>
    public class BizComponent_OML : BaseBizComponent, IBizComponent
    {
        /// <summary>
        /// The message must be an OML_O21: the as-cast gives null for any other type, and the first
        /// property access then throws. Only ORDER_GENERAL(0) is read. Its first ORDER decides the
        /// branch, and the other ORDER repetitions are visited inside each branch. Exceptions from
        /// an empty item list, the lookups or the database calls reach the caller unchanged.
        /// </summary>
        public override string DoProcess(IMessage m)
        {
            OML_O21 oml = m as OML_O21;
            ORL_O22 orl = new ORL_O22();
            // orc starts as the first ORDER's ORC and selects the branch. Branches that loop
            // reassign it for each repetition, which does not change the branch already chosen.
            ORC orc = oml.GetORDER_GENERAL(0).GetORDER(0).ORC;
            string reMessage = string.Empty;
            var obr = oml.GetORDER_GENERAL(0).GetORDER(0).OBSERVATION_REQUEST.OBR;
            // PatientClass decides between the inpatient and the other path in the collection and
            // SD branches.
            var PatientClass = oml.PATIENT.PATIENT_VISIT.PV1.PatientClass.Value;     //就诊类别I,M,E
            // VisitNo is used for the first visit lookup and for the reload when an item's visit
            // differs.
            var VisitNo = oml.PATIENT.PATIENT_VISIT.PV1.VisitNumber.ID.Value;  //就诊流水

            // The universal ID of the placer order number carries the item numbers, separated by
            // semicolons. A missing value stops the whole message before anything is read from the
            // database.
            string items = orc.PlacerOrderNumber.UniversalID.Value;
            if(string.IsNullOrEmpty(items)){
                throw new Exception("ItemNo不能为空");
            }
            // The filter drops empty entries from doubled or trailing semicolons: "A1;B2;;C3;"
            // yields A1, B2 and C3. A blank entry such as " " has length 1 and survives; only the
            // SD branch skips it. The query is lazy and is re-evaluated each time a loop
            // enumerates it, which gives the same items because items does not change.
            var itemList = items.Split(';').Where(x => x.Length > 0);


            // The entity identifier is treated as the LIS barcode. The collection and SD branches
            // apply it to every item.
            var LISBarCode = orc.PlacerOrderNumber.EntityIdentifier.Value;
            orl.RESPONSE.PATIENT.GetGENERAL_ORDER(0).GetORDER(0).ORC.PlacerOrderNumber.EntityIdentifier.Value = orc.PlacerOrderNumber.EntityIdentifier.Value;

            // vr may be null here. The branches that track it reload it from the item's own order
            // when it is null.
            VisitRecordEntity vr = DataFactory.GetVisitRecord(ctx, VisitNo);
            // Collection event (SC/SC). Each item number is processed once per ORDER repetition.
            // With items "A1;B2" and two repetitions, the inner body runs four times, and for an
            // inpatient it queues eight commands.
            if (orc.OrderControl.Value == "SC" && orc.OrderStatus.Value == "SC")         //采集
            {
                var sqlList = new List<DbCommand>();
                // ORDERRepetitionsUsed counts the ORDER groups actually present. With zero, the
                // loop body never runs and an empty transaction completes.
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    // orc and obr are re-read for each repetition. Event times, collectors and
                    // departments therefore come from that ORDER, while the item list and the
                    // barcode always come from the first ORDER.
                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {
                        // Loads the item's LabApply and MedItem together. In this branch the
                        // fields set below serve only as sources for the SQL parameters.
                        EntityTemp t = DataFactory.GetDB(ctx, itemNo);
                        var labApply = t.LabApply;
                        var medItem = t.MedItem;
                        medItem.LISBarcode = LISBarCode;
                        medItem.UpdateUser = obr.GetCollectorIdentifier(0).IDNumber.Value;
                        
                        // The collector ID, the event time and the DangerCode identifier and text
                        // (used here as the collecting division number and name) are copied into
                        // labApply before the commands read them back as parameters.
                        labApply.CollectionUserId = obr.GetCollectorIdentifier(0).IDNumber.Value;
                        labApply.CollectionTime = orc.DateTimeOfTransaction.TimeOfAnEvent.GetAsDate();
                        labApply.CollectionFlag = 1;
                        labApply.CollectionDivNo = obr.DangerCode.Identifier.Value;
                        labApply.CollectionDivName = obr.DangerCode.Text.Value;
                        labApply.BarCode = LISBarCode;
                        if(PatientClass == "I")
                        {
                            // The inpatient path finds LabApply rows by BarCode, which was just
                            // set to the message barcode. Only rows that already carry that
                            // barcode are updated, and BarCode itself is not written.
                            string sql = "UPDATE HealthCare.dbo.LabApply SET " +
                            " CollectionTime=@CollectionTime, CollectionUserId=@CollectionUserId," +
                            "CollectionFlag=@CollectionFlag, CollectionDivNo=@CollectionDivNo, CollectionDivName=@CollectionDivName " +
                            "WHERE BarCode=@BarCode";
                            DbCommand dbCommandUpdateLab = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionTime", System.Data.DbType.DateTime, labApply.CollectionTime);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionUserId", System.Data.DbType.AnsiString, labApply.CollectionUserId);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionFlag", System.Data.DbType.AnsiString, labApply.CollectionFlag);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionDivNo", System.Data.DbType.AnsiString, labApply.CollectionDivNo);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionDivName", System.Data.DbType.AnsiString, labApply.CollectionDivName);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "BarCode", System.Data.DbType.AnsiString, labApply.BarCode);
                            sqlList.Add(dbCommandUpdateLab);

                            // Sets exam status '54' on the item's MedItem, with the collector as
                            // UpdateUser and the database server's GetDate() as UpdateTime.
                            sql = "UPDATE HealthCare.dbo.MedItem SET ExamStatus='54',UpdateUser=@UpdateUser,UpdateTime=GetDate() WHERE ItemNo=@ItemNo";
                            DbCommand dbCommandUpdateMedItem = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ItemNo", System.Data.DbType.AnsiString, itemNo);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "UpdateUser", System.Data.DbType.AnsiString, labApply.CollectionUserId);
                            sqlList.Add(dbCommandUpdateMedItem);
                        }
                        else
                        {
                            //门诊更新医嘱LIS条码
                            string sql = string.Empty;
                            // The non-inpatient path writes the barcode onto MedItem by ItemNo and
                            // leaves ExamStatus unchanged.
                            sql = "UPDATE HealthCare.dbo.MedItem SET LISBarcode=@LISBarcode WHERE ItemNo=@ItemNo";
                            DbCommand dbcMedItem = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                            SqlDataAccess.AddInParameter(ctx, dbcMedItem, "LISBarcode", System.Data.DbType.AnsiString, medItem.LISBarcode);
                            SqlDataAccess.AddInParameter(ctx, dbcMedItem, "ItemNo", System.Data.DbType.AnsiString, medItem.ItemNo);
                            sqlList.Add(dbcMedItem);

                            // Here LabApply is found by ApplyNo and BarCode is written, so the
                            // barcode is attached to the application rather than used to find it.
                            sql = "UPDATE HealthCare.dbo.LabApply SET " +
                            " CollectionTime=@CollectionTime, CollectionUserId=@CollectionUserId," +
                            "CollectionFlag=@CollectionFlag, CollectionDivNo=@CollectionDivNo, CollectionDivName=@CollectionDivName,BarCode=@BarCode " +
                            " WHERE ApplyNo=@ApplyNo";
                            DbCommand dbCommandUpdateLab = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionTime", System.Data.DbType.DateTime, labApply.CollectionTime);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionUserId", System.Data.DbType.AnsiString, labApply.CollectionUserId);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionFlag", System.Data.DbType.AnsiString, labApply.CollectionFlag);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionDivNo", System.Data.DbType.AnsiString, labApply.CollectionDivNo);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "CollectionDivName", System.Data.DbType.AnsiString, labApply.CollectionDivName);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "BarCode", System.Data.DbType.AnsiString, labApply.BarCode);
                            SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLab, "ApplyNo", System.Data.DbType.AnsiString, labApply.ApplyNo);                           
                            sqlList.Add(dbCommandUpdateLab);
                        }
                    }
                }

                // Commands run in list order inside a fresh transaction that is separate from any
                // ambient one (RequiresNew). If any ExecuteNonQuery throws, Complete is skipped,
                // and disposing the scope rolls back whatever was enlisted in it.
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    sqlList.ForEach(o =>
                    {
                        SqlDataAccess.ExecuteNonQuery(ctx, o);
                    });
                    scope.Complete();
                }

                reMessage = string.Empty;
            }
            else if (orc.OrderControl.Value == "OK" && orc.OrderStatus.Value == "SC")       //接收
            {
                // Receive event (OK/SC). It writes the receive columns on LabApply and exam status
                // '57' on MedItem for each item and repetition.
                var sqlList = new List<DbCommand>();
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {

                        EntityTemp t = DataFactory.GetDB(ctx, itemNo);

                        // Keeps vr in step with the item's visit. When vr is null, it is loaded by
                        // the visit number of the item's MedOrder. When the item's visit differs
                        // from vr, it is reloaded using the PV1 visit number from the message.
                        if (null == vr)
                        {
                            vr = DataFactory.GetVisitRecord(ctx, t.MedOrder.VisitNo);
                        }
                        else
                        {
                            if (t.MedOrder.VisitNo != vr.VisitNo)
                            {
                                vr = DataFactory.GetVisitRecord(ctx, VisitNo);
                            }
                        }

                        var labApply = t.LabApply;
                        var medItem = t.MedItem;
                        // The receiver ID and given name come from the OBR collector field, and
                        // the department from DangerCode. ReceiveFlag is sent as Int32 in this
                        // branch.
                        labApply.ReceiveTime = orc.DateTimeOfTransaction.TimeOfAnEvent.GetAsDate();
                        labApply.ReceiveUserId = obr.GetCollectorIdentifier(0).IDNumber.Value;
                        labApply.ReceiveUserName = obr.GetCollectorIdentifier(0).GivenName.Value;
                        labApply.ReceiveDepartNo = obr.DangerCode.Identifier.Value;
                        labApply.ReceiveDepartName = obr.DangerCode.Text.Value;
                        labApply.ReceiveFlag = 1;
                        
                        // Rows are matched by the barcode already stored on the loaded LabApply,
                        // not by the message barcode.
                        string sql = "UPDATE HealthCare.dbo.LabApply SET " +
                            " ReceiveTime=@ReceiveTime, ReceiveUserId=@ReceiveUserId," +
                            "ReceiveUserName=@ReceiveUserName, ReceiveDepartNo=@ReceiveDepartNo, ReceiveDepartName=@ReceiveDepartName,ReceiveFlag=@ReceiveFlag " +
                            " WHERE BarCode=@BarCode";
                        DbCommand dbCommandUpdateLabApply = SqlDataAccess.GetSqlStringCommand(ctx, sql);

                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ReceiveTime", System.Data.DbType.DateTime, labApply.ReceiveTime);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ReceiveUserId", System.Data.DbType.AnsiString, labApply.ReceiveUserId);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ReceiveUserName", System.Data.DbType.AnsiString, labApply.ReceiveUserName);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ReceiveDepartNo", System.Data.DbType.AnsiString, labApply.ReceiveDepartNo);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ReceiveDepartName", System.Data.DbType.AnsiString, labApply.ReceiveDepartName);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ReceiveFlag", System.Data.DbType.Int32, labApply.ReceiveFlag);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BarCode", System.Data.DbType.AnsiString, labApply.BarCode);
                        sqlList.Add(dbCommandUpdateLabApply);


                        // The item's exam status becomes '57'; no update user or update time is
                        // written here.
                        sql = "UPDATE HealthCare.dbo.MedItem SET ExamStatus='57' WHERE ItemNo=@ItemNo";
                        DbCommand dbCommand = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                        SqlDataAccess.AddInParameter(ctx, dbCommand, "ItemNo", System.Data.DbType.AnsiString, itemNo);
                        sqlList.Add(dbCommand);
                    }
                }
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    sqlList.ForEach(o =>
                    {
                        SqlDataAccess.ExecuteNonQuery(ctx, o);
                    });
                    scope.Complete();
                }
                reMessage = string.Empty;
            }
            else if (orc.OrderControl.Value == "CR" && orc.OrderStatus.Value == "DC")      //拒收
            {
                // Rejection (CR/DC). It clears every receive field and the receive flag on
                // LabApply and sets MedItem exam status '98'. Collection data is left as it was.
                var sqlList = new List<DbCommand>();
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {
                        EntityTemp t = DataFactory.GetDB(ctx, itemNo);

                        if (null == vr)
                        {
                            vr = DataFactory.GetVisitRecord(ctx, t.MedOrder.VisitNo);
                        }
                        else
                        {
                            if (t.MedOrder.VisitNo != vr.VisitNo)
                            {
                                vr = DataFactory.GetVisitRecord(ctx, VisitNo);
                            }
                        }

                        var labApply = t.LabApply;
                        var medItem = t.MedItem;
                        medItem.UpdateUser = orc.GetOrderingProvider(0).IDNumber.Value;

                        
                        // The reset takes only the stored barcode as a parameter; the zero and the
                        // NULLs are literals in the SQL.
                        string sql = "UPDATE HealthCare.dbo.LabApply SET " +
                        " ReceiveFlag=0, ReceiveTime=NULL,ReceiveUserId=NULL,ReceiveUserName=NULL, ReceiveDepartNo=NULL, ReceiveDepartName=NULL " +
                            " WHERE BarCode=@BarCode";
                        DbCommand dbCommand = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                        SqlDataAccess.AddInParameter(ctx, dbCommand, "BarCode", System.Data.DbType.AnsiString, labApply.BarCode);
                        sqlList.Add(dbCommand);

                        sql = "UPDATE HealthCare.dbo.MedItem SET ExamStatus='98' WHERE ItemNo=@ItemNo";
                        DbCommand dbCommandUpdateMedItem = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ItemNo", System.Data.DbType.AnsiString, itemNo);
                        sqlList.Add(dbCommandUpdateMedItem);
                    }
                }
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    sqlList.ForEach(o =>
                    {
                        SqlDataAccess.ExecuteNonQuery(ctx, o);
                    });
                    scope.Complete();
                }

                reMessage = string.Empty;
            }
            else if (orc.OrderControl.Value == "UA" && orc.OrderStatus.Value == "DC"||orc.OrderControl.Value == "OD"&&orc.OrderStatus.Value=="CA")      //撤销接收
            {
                // Undo receive, entered for UA/DC or OD/CA. Because && binds tighter than ||, each
                // pair is tested as a unit. Besides clearing the receive fields as the rejection
                // branch does, it records who took the specimen back and when.
                var sqlList = new List<DbCommand>();
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {
                        EntityTemp t = DataFactory.GetDB(ctx, itemNo);

                        if (null == vr)
                        {
                            vr = DataFactory.GetVisitRecord(ctx, t.MedOrder.VisitNo);
                        }
                        else
                        {
                            if (t.MedOrder.VisitNo != vr.VisitNo)
                            {
                                vr = DataFactory.GetVisitRecord(ctx, VisitNo);
                            }
                        }
                        var labApply = t.LabApply;
                        var medItem = t.MedItem;
                        medItem.UpdateUser = orc.GetOrderingProvider(0).IDNumber.Value;

                        // BackUserId and BackUserName come from the OBR collector field, and
                        // BackReason from the DangerCode identifier. BackFlag 1 marks the return.
                        labApply.BackTime = orc.DateTimeOfTransaction.TimeOfAnEvent.GetAsDate();
                        labApply.BackUserId = obr.GetCollectorIdentifier(0).IDNumber.Value;
                        labApply.BackUserName = obr.GetCollectorIdentifier(0).GivenName.Value;
                        labApply.BackReason = obr.DangerCode.Identifier.Value;
                        labApply.BackFlag = 1;
                        // A single statement both resets the receive data and writes the back
                        // data, so both changes for a barcode land together.
                        string sql = "UPDATE HealthCare.dbo.LabApply SET ReceiveFlag=0, ReceiveTime=NULL,ReceiveUserId=NULL,ReceiveUserName=NULL, ReceiveDepartNo=NULL, ReceiveDepartName=NULL," +
                            "BackTime=@BackTime, BackUserId=@BackUserId,BackUserName=@BackUserName, BackReason=@BackReason, BackFlag=@BackFlag " +
                            " WHERE BarCode=@BarCode";
                        DbCommand dbCommandUpdateLabApply = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BackTime", System.Data.DbType.DateTime, labApply.BackTime);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BackUserId", System.Data.DbType.AnsiString, labApply.BackUserId);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BackUserName", System.Data.DbType.AnsiString, labApply.BackUserName);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BackReason", System.Data.DbType.AnsiString, labApply.BackReason);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BackFlag", System.Data.DbType.AnsiString, labApply.BackFlag);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BarCode", System.Data.DbType.AnsiString, labApply.BarCode);
                        sqlList.Add(dbCommandUpdateLabApply);                        
                        // Uses the same exam status '98' as a rejection.
                        sql = "UPDATE HealthCare.dbo.MedItem SET ExamStatus='98' WHERE ItemNo=@ItemNo";
                        DbCommand dbCommandUpdateMedItem = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ItemNo", System.Data.DbType.AnsiString, itemNo);
                        sqlList.Add(dbCommandUpdateMedItem);
                    }
                }
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    sqlList.ForEach(o =>
                    {
                        SqlDataAccess.ExecuteNonQuery(ctx, o);
                    });
                    scope.Complete();
                }
                reMessage = string.Empty;
            }
            else if (orc.OrderControl.Value == "SC" && orc.OrderStatus.Value == "IP")       //开始检验
            {
                // Start of testing (SC/IP) is acknowledged with a non-empty message and writes
                // nothing. SC with any status other than SC or IP matches no branch and falls
                // through to the final else.
                reMessage = "开始检验暂时不处理";
            }
            else if (orc.OrderControl.Value == "OC" && orc.OrderStatus.Value == "DC")       //取消检验
            {
                // Cancel test (OC/DC). It clears the receive data, then sets MedItem back to an
                // exam status derived from the flags already on the loaded LabApply.
                var sqlList = new List<DbCommand>();
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {
                        EntityTemp t = DataFactory.GetDB(ctx, itemNo);

                        if (null == vr)
                        {
                            vr = DataFactory.GetVisitRecord(ctx, t.MedOrder.VisitNo);
                        }
                        else
                        {
                            if (t.MedOrder.VisitNo != vr.VisitNo)
                            {
                                vr = DataFactory.GetVisitRecord(ctx, VisitNo);
                            }
                        }

                        var labApply = t.LabApply;
                        var medItem = t.MedItem;
                        medItem.UpdateUser = orc.GetOrderingProvider(0).IDNumber.Value;
                        string sql = "UPDATE HealthCare.dbo.LabApply SET " +
                        " ReceiveFlag=0, ReceiveTime=NULL,ReceiveUserId=NULL,ReceiveUserName=NULL, ReceiveDepartNo=NULL, ReceiveDepartName=NULL" +
                            "  WHERE BarCode=@BarCode";
                        DbCommand dbCommandUpdateLabApply = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "BarCode", System.Data.DbType.AnsiString, labApply.BarCode);
                        sqlList.Add(dbCommandUpdateLabApply);
                        

                        sql = "UPDATE HealthCare.dbo.MedItem SET ExamStatus=@ExamStatus WHERE ItemNo=@ItemNo";
                        DbCommand dbCommandUpdateMedItem = SqlDataAccess.GetSqlStringCommand(ctx, sql);

                        // The flags are checked in order. Collected with no pack or send gives
                        // '54'; sent gives '56' whatever the others are; packed but not sent gives
                        // '55'; no flags but a barcode present gives '53'. Example:
                        // CollectionFlag=1, PackFlag=1, SendFlag=null gives '55'. A mix none of
                        // these covers, such as CollectionFlag=1, PackFlag=0, SendFlag=null,
                        // leaves the empty string, and that empty string is written as ExamStatus.
                        string examStatus = "" ;
                        if(labApply.CollectionFlag == 1 && labApply.CollectionFlag!=null && labApply.PackFlag == null && labApply.SendFlag == null)
                        {
                            examStatus = "54";
                        }else if(labApply.SendFlag == 1 && labApply.SendFlag!=null)
                        {
                           examStatus = "56";
                        }else if(labApply.PackFlag == 1 && labApply.PackFlag != null && labApply.SendFlag == null)
                        {
                            examStatus = "55";
                        }else if(labApply.CollectionFlag==null && labApply.SendFlag==null && labApply.PackFlag==null && labApply.BarCode!=null)
                        {
                            examStatus = "53";    
                        }
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ExamStatus", System.Data.DbType.AnsiString, examStatus);
                        SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ItemNo", System.Data.DbType.AnsiString, itemNo);
                        sqlList.Add(dbCommandUpdateMedItem);
                    }
                }
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    sqlList.ForEach(o =>
                    {
                        SqlDataAccess.ExecuteNonQuery(ctx, o);
                    });
                    scope.Complete();
                }

                reMessage = string.Empty;
            }
            else if (orc.OrderControl.Value == "OK" && orc.OrderStatus.Value == "IP")       //执行
            {
                // Execute event (OK/IP). Instead of SQL commands, it gathers one ChargeTemp per
                // item and saves them all through DataFactory.SaveChargeData. Before anything is
                // saved, it throws with the item number when the entity, its MedItem or its charge
                // rows are missing.
                var chargeList = new List<ChargeTemp>();
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {

                        EntityTemp t = DataFactory.GetDB(ctx, itemNo);
                        if (null == t)
                        {
                            throw new Exception("未找到收费明细 ItemNo:" + itemNo);
                        }
                        MedItemEntity medItem = t.MedItem;
                        if (null == medItem)
                        {
                            throw new ArgumentNullException("未找到申请单ID为:{0}数据", itemNo);
                        }
                        // These are the item's charge detail rows; an empty list stops the
                        // message.
                        IEnumerable<MedItemChargeEntity> list = DataFactory.GetMedItemChargeListByItemNo(ctx, itemNo);

                        if (list.Count() <= 0)
                        {
                            throw new Exception("未找到收费明细 ItemNo:" + itemNo);
                        }


                        // The visit, type, quantity, invoice and bed data for the new charge come
                        // from this per-item record, not from the message.
                        TempDataEntity tempData = DataFactory.GetTempDataByItemNo(ctx, itemNo);
                        MedChargeEntity medCharge = new MedChargeEntity();
                        // Draws a new sequence value for each item, so two items in one message
                        // get two charge IDs. The same ID links the MedCharge, the MedItem and the
                        // open charge rows.
                        medCharge.ChargeID = DataFactory.GetSeq(ctx, "HealthCare.dbo.Seq_MedCharge_ChargeID");
                        medCharge.VisitNo = tempData.VisitNo;
                        medCharge.SystemId = string.Empty;
                        medCharge.MedType = tempData.MedType;
                        medCharge.ExecDate = orc.DateTimeOfTransaction.TimeOfAnEvent.GetAsDate();
                        medCharge.ItemCode = string.Empty;
                        medCharge.TotQty = tempData.TotQty;
                        // A null DrugDays becomes 0 before the cast to short.
                        medCharge.TotDay = (short)(tempData.DrugDays == null ? 0 : tempData.DrugDays);
                        medCharge.IsCharge = true;
                        medCharge.IsSelf = tempData.IsSelf;
                        medCharge.FeeType = (Byte)tempData.FeeType;
                        medCharge.OrigAmt = 0;
                        medCharge.DiscountAmt = 0;
                        medCharge.AddAmt = 0;
                        decimal feePayAmt = 0;
                        // The paid amount is read from the text of the ORC
                        // AdvancedBeneficiaryNoticeCode. "12.50" gives 12.50. Empty or non-numeric
                        // text makes TryParse return false and leaves 0.
                        decimal.TryParse(orc.AdvancedBeneficiaryNoticeCode.Text.Value, out feePayAmt);
                        medCharge.FeePayAmt = feePayAmt;
                        // The ID of ActionBy(0) is used as the charge user and as the update user
                        // on MedCharge, on MedItem and on each stamped charge row.
                        medCharge.ChargeUser = orc.GetActionBy(0).IDNumber.Value;
                        medCharge.ChargeTime = orc.DateTimeOfTransaction.TimeOfAnEvent.GetAsDate();
                        medCharge.PayNo = string.Empty;
                        medCharge.Remark = string.Empty;
                        medCharge.ChargeStatus = string.Empty;
                        medCharge.UpdateUser = orc.GetActionBy(0).IDNumber.Value;
                        // UpdateTime comes from DataFactory.GetNow, while ExecDate and ChargeTime
                        // use the transaction time from the message.
                        medCharge.UpdateTime = DataFactory.GetNow(ctx);
                        medCharge.InvNo = tempData.InvNo;
                        medCharge.InvLoc = tempData.InvLoc;
                        // A blank PairNo becomes 0 and "7" gives 7. A non-numeric value makes
                        // int.Parse throw FormatException, which stops the message before any
                        // save.
                        medCharge.PairNo = int.Parse(string.IsNullOrWhiteSpace(tempData.PairNo) ? "0" : tempData.PairNo);
                        medCharge.RoomBed = tempData.ERoomBed;
                        medCharge.ItemNo = tempData.ItemNo;
                        medCharge.ChargNo = string.Empty;
                        medCharge.PayNoType = 0;

                        medItem.ChargeNo = medCharge.ChargeID;
                        medItem.IsCharge = true;
                        medItem.UpdateUser = orc.GetActionBy(0).IDNumber.Value;

                        // Only rows not yet linked to a charge, those with a blank ChargeNo or
                        // "0", are stamped with the new ChargeID. A row that already carries
                        // another charge number is left unchanged but is still passed in List to
                        // SaveChargeData. ToList is needed because ForEach is a List method.
                        list.Where(n => string.IsNullOrWhiteSpace(n.ChargeNo) || n.ChargeNo.Equals("0"))
                            .ToList().ForEach(o =>
                            {
                                o.ChargeNo = medCharge.ChargeID;
                                o.IsCharge = 1;
                                o.UpdateUserID = orc.GetActionBy(0).IDNumber.Value;
                            });

                        if (null == vr)
                        {
                            vr = DataFactory.GetVisitRecord(ctx, t.MedOrder.VisitNo);
                        }
                        else
                        {
                            if (t.MedOrder.VisitNo != vr.VisitNo)
                            {
                                vr = DataFactory.GetVisitRecord(ctx, VisitNo);
                            }
                        }
                        var labApply = t.LabApply;
                        // Holds everything SaveChargeData receives for one item: the application
                        // number, the charge rows, the updated MedItem and the new MedCharge.
                        chargeList.Add(new ChargeTemp() { ApplyNo = labApply.ApplyNo, List = list, MedItem = medItem, MedCharge = medCharge });
                    }
                }
                // All items are saved in one RequiresNew transaction. An exception from any save
                // skips Complete, so enlisted work from earlier items is rolled back as well.
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    chargeList.ForEach(o =>
                    {
                        DataFactory.SaveChargeData(ctx, o);
                    });
                    scope.Complete();
                }

                reMessage = string.Empty;
            }
            else if (orc.OrderControl.Value == "SD")        //采样运输中
            {
                // SD (sample in transport) is chosen by order control alone, whatever the status,
                // and only when every earlier pair has failed to match.
                var sqlList = new List<DbCommand>();
                for (int j = 0; j < oml.GetORDER_GENERAL(0).ORDERRepetitionsUsed; j++)
                {

                    orc = oml.GetORDER_GENERAL(0).GetORDER(j).ORC;
                    obr = oml.GetORDER_GENERAL(0).GetORDER(j).OBSERVATION_REQUEST.OBR;
                    foreach (var itemNo in itemList)
                    {
                        // Skips a whitespace-only entry that the length filter on itemList lets
                        // through, such as " " in "A1; ;B2".
                        if (!string.IsNullOrWhiteSpace(itemNo))
                        {
                            EntityTemp t = DataFactory.GetDB(ctx, itemNo);
                            var labApply = t.LabApply;
                            var medItem = t.MedItem;
                            if (PatientClass == "I")
                            {
                                medItem.LISBarcode = LISBarCode;    //住院患者才会更新医嘱明细，门诊患者更新的是检验记录LabApply表中的条码数据
                                labApply.SendUserId = obr.GetCollectorIdentifier(0).IDNumber.Value;
                                labApply.SendUserName = obr.GetCollectorIdentifier(0).GivenName.Value;
                                labApply.SendTime = orc.DateTimeOfTransaction.TimeOfAnEvent.GetAsDate();
                                labApply.SendFlag = 1;
                                labApply.BarCode = LISBarCode;

                                string sql = string.Empty;
                                // Exam status '56' is passed as a parameter here rather than
                                // written as a literal.
                                sql = "UPDATE HealthCare.dbo.MedItem SET ExamStatus=@ExamStatus WHERE ItemNo=@ItemNo";
                                DbCommand dbCommandUpdateMedItem = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ItemNo", System.Data.DbType.AnsiString, medItem.ItemNo);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateMedItem, "ExamStatus", System.Data.DbType.AnsiString, "56");
                                sqlList.Add(dbCommandUpdateMedItem);


                                // Writes only the send columns and finds the LabApply row by
                                // ApplyNo.
                                sql = "UPDATE HealthCare.dbo.LabApply SET " +
                                " SendTime=@SendTime, SendUserId=@SendUserId," +
                                "SendFlag=@SendFlag, SendUserName=@SendUserName " +
                                " WHERE ApplyNo=@ApplyNo";
                                DbCommand dbCommandUpdateLabApply = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "SendTime", System.Data.DbType.DateTime, labApply.SendTime);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "SendUserId", System.Data.DbType.AnsiString, labApply.SendUserId);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "SendFlag", System.Data.DbType.AnsiString, labApply.SendFlag);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "SendUserName", System.Data.DbType.AnsiString, labApply.SendUserName);
                                SqlDataAccess.AddInParameter(ctx, dbCommandUpdateLabApply, "ApplyNo", System.Data.DbType.AnsiString, labApply.ApplyNo);
                                sqlList.Add(dbCommandUpdateLabApply);
                            }
                        }
                    }
                }
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    sqlList.ForEach(o =>
                    {
                        SqlDataAccess.ExecuteNonQuery(ctx, o);
                    });
                    scope.Complete();
                }
                reMessage = string.Empty;
            }
            else
            {
                // Any other code pair gets a non-empty message and no database work.
                reMessage = "无处理代码";
            }
            // Empty when a branch handled the event; otherwise the message text chosen above.
            return reMessage;
        }


    }
}
