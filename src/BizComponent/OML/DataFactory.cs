/*
 * Reads and writes the charge-related HealthCare tables through the Enterprise Library Database
 * passed in as ctx. Lookups run through QueryByKey, which binds one string parameter and maps each
 * row onto an entity by property name. Most getters then return the first match or null, or a
 * filtered list. SaveChargeData takes a ChargeTemp and writes it in a fixed order: it inserts the
 * charge, then flags the item, its order, each item-charge line and the lab apply as charged. No
 * state is kept between calls, and each method works only on the ctx and keys it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using IxviTra.Adapter.ReceiveToSIModel;
using IL.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IxviTra.Adapter.BizComponent.OML
{
    class DataFactory
    {
        /// <summary>
        /// Runs sql with a single parameter called name, bound as AnsiString. Each row is mapped by
        /// a mapper built from all of T's properties, which matches result columns to properties by
        /// name. The using block disposes the reader even if mapping throws. When no rows come back
        /// the result is an empty list, which is why callers use FirstOrDefault to get null.
        /// </summary>
        private static List<T> QueryByKey<T>(Database ctx, string sql, string name, string value) where T : new()
        {
            var command = SqlDataAccess.GetSqlStringCommand(ctx, sql);
            SqlDataAccess.AddInParameter(ctx, command, name, DbType.AnsiString, value);
            var mapper = MapBuilder<T>.BuildAllProperties();
            var result = new List<T>();
            using (IDataReader reader = ctx.ExecuteReader(command))
            {
                while (reader.Read())
                    result.Add(mapper.MapRow(reader));
            }
            return result;
        }

        /// <summary>
        /// Asks the database server for its clock, so the value agrees with the GETDATE() stamps
        /// written by the update statements. A null scalar falls back to this machine's local time.
        /// The value goes through ToString and Convert.ToDateTime, which parse it with the current
        /// culture.
        /// </summary>
        internal static DateTime GetNow(Database ctx)
        {
            object dt = SqlDataAccess.ExecuteScalar(ctx, System.Data.CommandType.Text, "select GETDATE()");
            if (dt != null)
                return Convert.ToDateTime(dt.ToString());
            else
                return DateTime.Now;
        }

        /// <summary>
        /// Sends five kinds of statement in order: the MedCharge insert, the MedItem, MedOrder and
        /// per-line MedItemCharge updates, and the LabApply update. Each is executed on its own, so
        /// if a later one throws, the earlier ones have already been sent. chargeTemp and its
        /// MedCharge and MedItem must be non-null, or a NullReferenceException is raised before or
        /// between the writes.
        /// </summary>
        internal static void SaveChargeData(Database ctx, ChargeTemp chargeTemp)
        {
            var medCharge = chargeTemp.MedCharge;

            var medItem = chargeTemp.MedItem;

            var list = chargeTemp.List;

            var ApplyNo = chargeTemp.ApplyNo;

            // UpdateTime is taken from the server's GETDATE(), while ChargeTime comes from the
            // entity, so the two can differ.
            string chargeSql = @"INSERT  INTO  HealthCare.dbo.MedCharge(  [ChargeID],  [VisitNo],  [SystemId],  [MedType],  [ExecDate],  [ItemCode],  [TotQty],  [TotDay],  [IsCharge],  [IsSelf],  [FeeType],  [OrigAmt],  [DiscountAmt],  [AddAmt],  [FeePayAmt],  [ChargeUser],  [ChargeTime],  [PayNo],  [Remark],  [ChargeStatus],  [UpdateUser],  [UpdateTime],  [InvNo],  [InvLoc],  [PairNo],  [Ward],  [RoomBed],  [ItemNo],  [ChargNo],  [PayNoType])   VALUES (   @ChargeID,  @VisitNo,  @SystemId,  @MedType,  @ExecDate,  @ItemCode,  @TotQty,  @TotDay,  @IsCharge,  @IsSelf,  @FeeType,  @OrigAmt,  @DiscountAmt,  @AddAmt,  @FeePayAmt,  @ChargeUser,  @ChargeTime,  @PayNo,  @Remark,  @ChargeStatus,  @UpdateUser, GETDATE(),  @InvNo,  @InvLoc,  @PairNo,  @Ward,  @RoomBed,  @ItemNo,  @ChargNo,  @PayNoType)";

            var sqlCommand = SqlDataAccess.GetSqlStringCommand(ctx, chargeSql);
            SqlDataAccess.AddInParameter(ctx,sqlCommand, "ChargeID", DbType.AnsiString, medCharge.ChargeID);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "VisitNo", DbType.AnsiString, medCharge.VisitNo);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "SystemId", DbType.AnsiString, medCharge.SystemId);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "MedType", DbType.Int32, medCharge.MedType);
            // Bound as DbType.Date, so only the date part is sent. An ExecDate with a 14:30 time
            // arrives with its time cleared.
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ExecDate", DbType.Date, medCharge.ExecDate);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ItemCode", DbType.AnsiString, medCharge.ItemCode);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "TotQty", DbType.Decimal, medCharge.TotQty);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "TotDay", DbType.Int32, medCharge.TotDay);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "IsCharge", DbType.Int32, medCharge.IsCharge);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "IsSelf", DbType.Int32, medCharge.IsSelf);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "FeeType", DbType.Int32, medCharge.FeeType);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "OrigAmt", DbType.Decimal, medCharge.OrigAmt);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "DiscountAmt", DbType.Decimal, medCharge.DiscountAmt);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "AddAmt", DbType.Decimal, medCharge.AddAmt);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "FeePayAmt", DbType.Decimal, medCharge.FeePayAmt);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ChargeUser", DbType.AnsiString, medCharge.ChargeUser);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ChargeTime", DbType.DateTime, medCharge.ChargeTime);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "PayNo", DbType.AnsiString, medCharge.PayNo);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "Remark", DbType.AnsiString, medCharge.Remark);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ChargeStatus", DbType.AnsiString, medCharge.ChargeStatus);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "UpdateUser", DbType.AnsiString, medCharge.UpdateUser);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "InvNo", DbType.AnsiString, medCharge.InvNo);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "InvLoc", DbType.AnsiString, medCharge.InvLoc);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "PairNo", DbType.String, medCharge.PairNo);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "Ward", DbType.AnsiString, medCharge.Ward);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "RoomBed", DbType.AnsiString, medCharge.RoomBed);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ItemNo", DbType.AnsiString, medCharge.ItemNo);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "ChargNo", DbType.AnsiString, medCharge.ChargNo);
            SqlDataAccess.AddInParameter(ctx, sqlCommand, "PayNoType", DbType.Int32, medCharge.PayNoType);
            // The charge row is inserted before anything is flagged, so the flags written next
            // refer to a charge that already exists.
            SqlDataAccess.ExecuteNonQuery(ctx, sqlCommand);

            // ChargeNo is read from medItem, not medCharge. The caller must have set the same
            // number on both for the rows to line up.
            string itemSql = @"UPDATE HealthCare.dbo.MedItem SET IsCharge=1,ChargeNo=@ChargeNo,UpdateUser=@UpdateUser,UpdateTime=GETDATE() WHERE ItemNo=@ItemNo";

            var itemCommand = SqlDataAccess.GetSqlStringCommand(ctx, itemSql);
            SqlDataAccess.AddInParameter(ctx, itemCommand, "ChargeNo", DbType.AnsiString, medItem.ChargeNo);
            SqlDataAccess.AddInParameter(ctx, itemCommand, "UpdateUser", DbType.AnsiString, medItem.UpdateUser);
            SqlDataAccess.AddInParameter(ctx, itemCommand, "ItemNo", DbType.AnsiString, medItem.ItemNo);
            SqlDataAccess.ExecuteNonQuery(ctx, itemCommand);



            // The order is found through medItem.OrderNo, so the MedItem passed in must carry its
            // order number.
            string orderSql = @"UPDATE HealthCare.dbo.MedOrder SET ChargeFlag=1,UpdateTime=GETDATE() WHERE OrderNo=@OrderNo";
            var orderCommand = SqlDataAccess.GetSqlStringCommand(ctx, orderSql);
            SqlDataAccess.AddInParameter(ctx, orderCommand, "OrderNo", DbType.AnsiString, medItem.OrderNo);

            SqlDataAccess.ExecuteNonQuery(ctx, orderCommand);

            //Update ItemNo Charge
            list.ToList().ForEach(o =>
            {
                // One update per line, keyed by ChargeID, using that line's own ChargeNo and
                // IsCharge. The user comes from medItem.UpdateUser. An empty list sends nothing,
                // but a null list makes ToList throw ArgumentNullException after the three writes
                // above have already run.
                var sql = @" UPDATE HealthCare.dbo.MedItemCharge SET  ChargeNo=@ChargeNo, IsCharge=@IsCharge,UpdateUserID=@UpdateUserID,UpdateTime=GETDATE()  WHERE ChargeID=@ChargeID";
                var itemChargeCommand = SqlDataAccess.GetSqlStringCommand(ctx, sql);

                SqlDataAccess.AddInParameter(ctx, itemChargeCommand, "ChargeNo", DbType.AnsiString, o.ChargeNo);
                SqlDataAccess.AddInParameter(ctx, itemChargeCommand, "IsCharge", DbType.AnsiString, o.IsCharge);
                SqlDataAccess.AddInParameter(ctx, itemChargeCommand, "UpdateUserID", DbType.AnsiString, medItem.UpdateUser);
                SqlDataAccess.AddInParameter(ctx, itemChargeCommand, "ChargeID", DbType.AnsiString, o.ChargeID);


                SqlDataAccess.ExecuteNonQuery(ctx, itemChargeCommand);

            });


            //Update ApplyNo
            string labSql = @"UPDATE HealthCare.dbo.LabApply SET  ExecutableFlag=1, ChargeFlag=1  WHERE ApplyNo=@ApplyNo";

            // Sets both ExecutableFlag and ChargeFlag. If ApplyNo matches no row, zero rows change
            // and no error is raised.
            var labSqlCommand = SqlDataAccess.GetSqlStringCommand(ctx, labSql);
            SqlDataAccess.AddInParameter(ctx, labSqlCommand, "ApplyNo", DbType.AnsiString, ApplyNo);
            SqlDataAccess.ExecuteNonQuery(ctx, labSqlCommand);
        }

        /// <summary>
        /// Rows whose TreatStatus is 'D' are skipped. Returns null when no other row has this
        /// ItemNo.
        /// </summary>
        public static MedItemEntity GetMedItemByItemNo(Database ctx, string itemNo)
        {
            var querySql = "SELECT  * FROM HealthCare.dbo.MedItem  WHERE ItemNo=@ItemNo and TreatStatus<>'D' ";

            var listModel = QueryByKey<MedItemEntity>(ctx, querySql, "ItemNo", itemNo);

            return listModel.FirstOrDefault();
        }


        public static TempDataEntity GetTempDataByItemNo(Database ctx, string itemNo)
        {
            // The inner joins to MedOrder, VisitRecord and MedCodeSet drop any item missing one of
            // them, so the method then returns null. The outpatient, inpatient and emergency joins
            // are left joins, so only the matching visit type fills its columns. Ward and bed (b)
            // come from the inpatient row, while the emergency bed is returned as EBedNo and
            // ERoomBed. Columns are matched to TempDataEntity properties by name.
            string sql = @"  SELECT  o.OrderNo ,
                                                    i.ItemNo ,
                                                    i.InvNo ,
                                                    i.InvLoc ,
                                                    ms.FeeType ,
                                                    i.MedType ,
                                                    i.DrugDays ,
                                                    i.TotQty ,
                                                    i.IsSelf,
		                                            ip.DivNo,
		                                            ip.DepartNo ward,
                                                    i.PairNo ,
                                                    vw.DepartName WardName ,
                                                    vw.DepartNo Ward ,
                                                    b.BedNo ,
                                                    b.RoomBed ,
		                                            eb.BedNo EBedNo,
		                                            eb.RoomBed ERoomBed,
                                                    o.VisitNo ,		
                                                    v.VisitType,
                                                    v.ChartNo
                                            FROM    HealthCare.dbo.MedItem i
                                                    JOIN HealthCare.dbo.MedOrder o ON o.OrderNo = i.OrderNo
                                                    JOIN HealthCare.dbo.VisitRecord v ON v.VisitNo = o.VisitNo
                                                    JOIN HealthCare.dbo.MedCodeSet ms ON ms.ItemCode = i.ItemCode
                                                    LEFT JOIN HealthCare.dbo.OutPatient op ON op.VisitNo = v.VisitNo
                                                    LEFT JOIN HealthCare.dbo.InPatient ip ON ip.VisitNo = v.VisitNo
                                                    LEFT JOIN HealthCare.dbo.Emergency ep ON ep.VisitNo = v.VisitNo
                                                    LEFT JOIN HealthCare.dbo.V_Ward vw ON vw.DepartNo = ip.DepartNo
                                                    LEFT JOIN HealthCare.dbo.Bed b ON b.BedNo = ip.BedNo
		                                            LEFT JOIN HealthCare.dbo.Bed eb ON eb.BedNo=ep.BedNo
                                            WHERE   i.TreatStatus <> 'D' AND i.ItemNo=@ItemNo";


            var listModel = QueryByKey<TempDataEntity>(ctx, sql, "ItemNo", itemNo);

            return listModel.FirstOrDefault();
        }


        /// <summary>
        /// The sequence name is placed in the SQL text because an object name cannot be sent as a
        /// parameter. Each call consumes one value from the sequence. A null result is returned as
        /// the string "0".
        /// </summary>
        public static string GetSeq(Database ctx, string seqName)
        {
            string sql = string.Format("SELECT NEXT VALUE FOR {0}", seqName);

            var sqlSrc = SqlDataAccess.GetSqlStringCommand(ctx, sql);

            var val = SqlDataAccess.ExecuteScalar(ctx, sqlSrc);

            if (val != null)
                return val.ToString();
            else
                return "0";
        }

        public static IEnumerable<MedItemChargeEntity> GetMedItemChargeListByItemNo(Database ctx, string itemNo)
        {
            var query = "SELECT * FROM HealthCare.dbo.MedItemCharge WHERE ItemNo=@ItemNo";
            // Filters in memory to lines not yet charged, meaning a ChargeNo that is null, blank
            // or exactly "0". For rows with ChargeNo null, "0" and "C100", only the first two are
            // kept. ToList runs the filter once, so the caller gets a fixed list.
            var  models = QueryByKey<MedItemChargeEntity>(ctx, query, "ItemNo", itemNo).Where(n=>string.IsNullOrWhiteSpace(n.ChargeNo) || n.ChargeNo.Equals("0"));
            return models.ToList();
        }

        /// <summary>
        /// Returns null when no VisitRecord has this VisitNo.
        /// </summary>
        public static VisitRecordEntity GetVisitRecord(Database ctx, string visitNo)
        {
            var model = QueryByKey<VisitRecordEntity>(
                ctx,
                "SELECT   * FROM HealthCare.dbo.VisitRecord Where [VisitNo]=@VisitNo", "VisitNo", visitNo).FirstOrDefault();
            return model;
        }

        /// <summary>
        /// Unlike GetMedItemByItemNo, this reads MedItem without the TreatStatus filter, so items
        /// with status 'D' are found too.
        /// </summary>
        public static EntityTemp GetDB(Database ctx, string itemNo)
        {
            EntityTemp model = new EntityTemp();
            var medItem = QueryByKey<MedItemEntity>(
                ctx,
                    @" SELECT   * FROM HealthCare.dbo.MedItem  WHERE ItemNo=@ItemNo", "ItemNo", itemNo).FirstOrDefault();
            // A missing MedItem stops the load here, so the MedOrder and LabApply queries only run
            // for an item that exists.
            if (medItem == null)
            {
                throw new ArgumentNullException("没有找到MediItem记录，itemNo:" + itemNo);
            }
            // The order is keyed by the item's OrderNo and may be null if no MedOrder matches.
            var medOrder = QueryByKey<MedOrderEntity>(
                   ctx,
                         @"   SELECT    *  FROM HealthCare.dbo.MedOrder  WHERE OrderNo=@OrderNo", "OrderNo", medItem.OrderNo).FirstOrDefault();


            // Takes the first LabApply for the item. It stays null when the item has no apply row.
            var labApply = QueryByKey<LabApplyEntity>(
                  ctx,
                        @"    SELECT    *  FROM HealthCare.dbo.LabApply where [ItemNo]=@ItemNo ", "ItemNo", itemNo).FirstOrDefault();

            model.MedOrder = medOrder;

            model.MedItem = medItem;

            model.LabApply = labApply;

            return model;
        }
    }
}
