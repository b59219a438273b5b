/*
 * Static data-access layer over SQL Server tables for incomes, purchases, purchase items and a
 * transaction history, plus per-user share columns whose names join a fixed prefix, a pipe and a
 * user Id. Most methods build a fresh SqlConnection from the shared Conn string, run parameterised
 * commands, and on an exception show the message in a dialog and return a sentinel (null, false or
 * -1) instead of rethrowing, so callers must check results. The per-user columns tie several
 * methods together: ChangeUserID adds, drops or renames them, FillUnusedColumnsUsers registers
 * users found in the schema, GetPartPurchaseOfUsers reads them, and DependItems, DependPurchase
 * and UpdatePartSumPurchaseOfUsers write them, each walking MySettings.Settings.Users. AddPurchase
 * inserts a purchase with its items and, when exactly one user is configured, assigns that user
 * the full share of every item and of the purchase.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;

namespace Zaldevik.Classes
{
    /// <summary>
    /// Holds only static members; the shared Conn string is read by every method here that opens a
    /// connection, so it must be assigned before the first call.
    /// </summary>
    class DB
    {
        /// <summary>
        /// Connection string for every connection opened in this class; while it is null, opening
        /// fails, and most methods turn that failure into an error dialog plus their sentinel
        /// return value.
        /// </summary>
        public static string Conn = null;

        /// <summary>
        /// Inserts one income row and returns its new Id, or null after showing the error; because
        /// t.getwhopaid.Id is read while building parameters, a missing payer also ends in the
        /// catch and yields null.
        /// </summary>
        public static async Task<int?> AddInCome(InComesClass t)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                int id = 0;
                // The INSERT and the SELECT run as one batch, so scope_identity returns the Id
                // produced by this very insert; the CAST to int matters because scope_identity is
                // numeric, and the unboxing (int) cast on the scalar result below would throw on a
                // decimal.
                using (SqlCommand cmd_purchase = new SqlCommand("INSERT INTO [Incomes] (Who,Sum,Dt,Comment) VALUES(@Who,@Sum,@Dt,@Comment);" +
                    "SELECT CAST(scope_identity() AS int)", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@Who", t.getwhopaid.Id);
                    cmd_purchase.Parameters.AddWithValue("@Sum", t.sum);
                    cmd_purchase.Parameters.AddWithValue("@Dt", t.dt);
                    cmd_purchase.Parameters.AddWithValue("@Comment", t.comment);
                    // ExecuteScalarAsync returns the first column of the first row, which here is
                    // the identity from the trailing SELECT, not a row count.
                    id = (int)await cmd_purchase.ExecuteScalarAsync();
                }
                con.Close();
                return id;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// Returns the incomes of the month or the year containing dt, depending on type; a
        /// PeriodDate value other than the two handled leaves the command text empty, executing it
        /// throws, and the method shows the error and returns null.
        /// </summary>
        public static async Task<ObservableCollection<InComesClass>> GetInComes(DateTime dt, PeriodDate type)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                ObservableCollection<InComesClass> list = new ObservableCollection<InComesClass>();
                string text = string.Empty;
                switch (type)
                {
                    case PeriodDate.Месяц:
                        {
                            // Month mode filters on both MONTH and YEAR, so for a dt in March only
                            // March rows of that same year match, not March rows of other years.
                            text = "SELECT * FROM [Incomes] WHERE MONTH(cast(Dt as date)) = MONTH(cast(@dtnow as date)) AND YEAR(cast(Dt as date)) = YEAR(cast(@dtnow as date))";
                            break;
                        }
                    case PeriodDate.Год:
                        {
                            text = "SELECT * FROM [Incomes] WHERE YEAR(cast(Dt as date)) = YEAR(cast(@dtnow as date))";
                            break;
                        }
                }
                using (SqlCommand cmd_sel = new SqlCommand(text, con))
                {
                    // Only the date part of dt is sent; the SQL also casts both sides to date, so
                    // the time of day never affects which rows match.
                    cmd_sel.Parameters.AddWithValue("@dtnow", dt.Date);
                    using (SqlDataReader reader = await cmd_sel.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Maps each row into InComesClass: a NULL Dt becomes
                            // default(DateTime), a NULL or empty Comment becomes a fixed text, and
                            // the unboxing casts require Who to come back as bigint and Sum as
                            // float, otherwise InvalidCastException lands in the catch and the
                            // whole list is lost.
                            list.Add(new InComesClass
                            {
                                Id = (int)reader["Id"],
                                dt = (reader["Dt"] != DBNull.Value) ? ((DateTime)reader["Dt"]) : default(DateTime),
                                setwhopaid = (long)reader["Who"],
                                sum = (double)reader["Sum"],
                                comment = (reader["Comment"] == DBNull.Value) ? "не указано" : (string.IsNullOrEmpty((string)reader["Comment"]) ? "не указано" : (string)reader["Comment"]),
                            });
                        }
                    }
                }
                con.Close();
                return list;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }


        /// <summary>
        /// Overwrites Comment, Sum and Dt of the income with this Id; the affected-row count is
        /// discarded, so true is returned even when no row has that Id.
        /// </summary>
        public static async Task<bool> UpdateIncome(int id, string comment, double sum, DateTime dt)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                string cmd_str = "UPDATE [Incomes] SET Comment=@Comment,Sum=@Sum,Dt=@Dt WHERE Id=@Id";
                using (SqlCommand cmd_update = new SqlCommand(cmd_str, con))
                {
                    cmd_update.Parameters.AddWithValue("@Id", id);
                    cmd_update.Parameters.AddWithValue("@Comment", comment);
                    cmd_update.Parameters.AddWithValue("@Sum", sum);
                    cmd_update.Parameters.AddWithValue("@Dt", dt);
                    await cmd_update.ExecuteNonQueryAsync();
                }
                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Deletes the income with this Id and returns true whether or not a row existed; false
        /// only after an exception has been shown.
        /// </summary>
        public static async Task<bool> DeleteIncome(int id)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                using (SqlCommand cmd_purchase = new SqlCommand("DELETE FROM [Incomes] WHERE Id=@Id", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@Id", id);
                    await cmd_purchase.ExecuteNonQueryAsync();
                }
                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }


        /// <summary>
        /// Prefix of the per-user share columns; the full name is prefix, pipe, user Id, so user 5
        /// owns column PartPurchase|5 in both the purchases and items tables, and the pipe forces
        /// every reference to wrap the name in brackets or double quotes.
        /// </summary>
        static string left_part_name_column = "PartPurchase";
        /// <summary>
        /// Builds one share entry per configured user, in MySettings.Settings.Users order, from the
        /// reader's current row; a user without a matching column makes the reader indexer throw
        /// IndexOutOfRangeException, which surfaces in the calling method's catch.
        /// </summary>
        static ObservableCollection<PartOfPurchaseClass> GetPartPurchaseOfUsers(SqlDataReader reader)
        {
            var users = new System.Collections.ObjectModel.ObservableCollection<PartOfPurchaseClass>();

            // With no users configured the result is an empty collection and no column is touched,
            // so reading rows never depends on share columns existing.
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                foreach (var it in MySettings.Settings.Users)
                {
                    var val = reader[$"{left_part_name_column}|{it.Id.ToString()}"];
                    // A NULL share reads as 0, so an item never split between users yields 0 for
                    // everyone; a stored 12.5 comes back as 12.5, and the cast requires a float
                    // column.
                    double getval = val == DBNull.Value ? 0 : (double)val;
                    users.Add(new PartOfPurchaseClass() { Key = it, Value = getval });
                }
            }

            return users;
        }

        /// <summary>
        /// Loads every purchase of the month or year containing dt, each with its items; for every
        /// purchase row it opens a second connection for the item query, because the purchase
        /// reader keeps con busy and a connection without multiple active result sets allows only
        /// one open reader.
        /// </summary>
        public static async Task<ObservableCollection<PurchaseClass>> GetPurchases(DateTime dt, PeriodDate period)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                ObservableCollection<PurchaseClass> purchases = new System.Collections.ObjectModel.ObservableCollection<PurchaseClass>();
                string text = "";
                // Same period selection as GetInComes: any PeriodDate besides the two cases leaves
                // text empty and the method ends in the catch, returning null.
                switch (period)
                {
                    case PeriodDate.Месяц:
                        {
                            text = "SELECT * FROM [purchases] WHERE MONTH(cast(dt as date)) = MONTH(cast(@dtnow as date)) " +
                                   "AND YEAR(cast(dt as date)) = YEAR(cast(@dtnow as date))";
                            break;
                        }
                    case PeriodDate.Год:
                        {
                            text = "SELECT * FROM [purchases] WHERE YEAR(cast(dt as date)) = YEAR(cast(@dtnow as date))";
                            break;
                        }
                }

                using (SqlCommand cmd_purchase = new SqlCommand(text, con))
                {
                    cmd_purchase.Parameters.AddWithValue("@dtnow", dt.Date);
                    using (SqlDataReader reader = await cmd_purchase.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A fresh item collection per purchase row, later attached to that
                            // purchase and back-linked to it.
                            ObservableCollection<ItemClass> items = new ObservableCollection<ItemClass>();
                            #region get items whith this purchase 
                            using SqlConnection con_items = new SqlConnection();
                            con_items.ConnectionString = DB.Conn;
                            con_items.Open();

                            using (SqlCommand cmd_select_items = new SqlCommand("SELECT * FROM [items] WHERE PurchaseId=@Id", con_items))
                            {
                                // The purchase Id comes from the outer reader's current row; both
                                // readers are open at once, on separate connections.
                                cmd_select_items.Parameters.AddWithValue("@Id", (int)reader["Id"]);
                                using (SqlDataReader reader_items = await cmd_select_items.ExecuteReaderAsync())
                                {
                                    while (await reader_items.ReadAsync())
                                    {
                                        // Each item combines its own columns with fields copied
                                        // from the parent purchase row (Dt, total Sum, WhoPaid,
                                        // Name, IsDepended); a NULL Category is passed to
                                        // MyCategories.ReturnCategoriesFor_db as -1, and share
                                        // values come from the item row's own per-user columns.
                                        items.Add(new ItemClass()
                                        {
                                            id = (int)reader_items["Id"],
                                            purchaseid = (int)reader_items["PurchaseId"],
                                            dt = (DateTime)reader["Dt"],
                                            quantity = (double)reader_items["Quantity"],
                                            name = (string)reader_items["Name"],
                                            price = (double)reader_items["Price"],
                                            sum = (double)reader_items["Sum"],
                                            totalsum = (double)reader["Sum"],
                                            category = await MyCategories.ReturnCategoriesFor_db((reader_items["Category"] == DBNull.Value ? -1
                                                                                            : (int)reader_items["Category"])),
                                            setwhopaid = (long)reader["WhoPaid"],
                                            purchasename = (string)reader["Name"],
                                            isdepended = ((reader["IsDepended"] == DBNull.Value ? 0 : (int)reader["IsDepended"]) == 0) ? false : true,
                                            PartPurchaseOfUsers = DB.GetPartPurchaseOfUsers(reader_items),
                                        });
                                    }
                                }
                            }

                            con_items.Close();
                            #endregion

                            // The purchase object is built after its items so the finished item
                            // collection can be assigned directly; its share values are read from
                            // the purchase row's per-user columns, and a NULL or 0 IsDepended
                            // gives false, anything else true.
                            PurchaseClass p = new PurchaseClass()
                            {
                                id = (int)reader["Id"],
                                setwhopaid = (long)reader["WhoPaid"],
                                dt = (DateTime)reader["Dt"],
                                sum = (double)reader["Sum"],
                                name = (string)reader["Name"],
                                items = items,
                                PartPurchaseOfUsers = DB.GetPartPurchaseOfUsers(reader),
                                isdepended = ((reader["IsDepended"] == DBNull.Value ? 0 : (int)reader["IsDepended"]) == 0) ? false : true,
                            };

                            // Back-links each item to its parent object, which could not be set
                            // inside the item initializer because the purchase did not exist yet.
                            foreach (ItemClass it in p.items)
                            {
                                it.purchase = p;
                            }

                            purchases.Add(p);
                        }
                    }
                }


                con.Close();
                return purchases;
            }
            catch (Exception ex)
            {
                MyDialog.Show(ex.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// Rewrites the date, name and payer of a purchase; a null dt makes dt.Value throw before
        /// any SQL runs, which ends in the catch with false, and an unmatched Id still returns
        /// true.
        /// </summary>
        public static async Task<bool> UpdatePurchase(int id, DateTime? dt, string Name, long whopaid)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                string cmd_str = "UPDATE [purchases] SET Dt=@Dt,Name=@Name,WhoPaid=@WhoPaid WHERE Id=@Id";
                using (SqlCommand cmd_update = new SqlCommand(cmd_str, con))
                {
                    cmd_update.Parameters.AddWithValue("@Id", id);
                    cmd_update.Parameters.AddWithValue("@Dt", dt.Value);
                    cmd_update.Parameters.AddWithValue("@Name", Name);
                    cmd_update.Parameters.AddWithValue("@WhoPaid", whopaid);
                    await cmd_update.ExecuteNonQueryAsync();
                }
                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }


        /// <summary>
        /// Rewrites name, sum, price and quantity of one item; the parent purchase's Sum column is
        /// left as it was, and UpdateSumPurchaseBasedOnAllSumItems_AUTO is the method that
        /// recomputes it from the items.
        /// </summary>
        public static async Task<bool> UpdateItem(int id, string Name, double price, double quantity, double Sum)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                string cmd_str = "UPDATE [items] SET Name=@Name,Sum=@Sum,Price=@Price,Quantity=@Quantity WHERE Id=@Id";
                using (SqlCommand cmd_update = new SqlCommand(cmd_str, con))
                {
                    cmd_update.Parameters.AddWithValue("@Id", id);
                    cmd_update.Parameters.AddWithValue("@Name", Name);
                    cmd_update.Parameters.AddWithValue("@Sum", Sum);
                    cmd_update.Parameters.AddWithValue("@Price", price);
                    cmd_update.Parameters.AddWithValue("@Quantity", quantity);
                    await cmd_update.ExecuteNonQueryAsync();
                }
                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }



        public static async Task<bool> DeletePurchaseWithItems(int id)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                using (SqlCommand cmd_purchase = new SqlCommand("DELETE FROM [purchases] WHERE Id=@Id;" + "DELETE FROM [items] WHERE PurchaseId=@Id", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@Id", id);
                    await cmd_purchase.ExecuteNonQueryAsync();
                }

                con.Close();

                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Removes only the purchase row and leaves its items in place; UnionPurchases relies on
        /// this after it has moved the items to another purchase.
        /// </summary>
        public static async Task<bool> DeleteOnlyPurchase(int id)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                using (SqlCommand cmd_purchase = new SqlCommand("DELETE FROM [purchases] WHERE Id=@Id", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@Id", id);
                    await cmd_purchase.ExecuteNonQueryAsync();
                }

                con.Close();

                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }
        /// <summary>
        /// Deletes a single item by Id; the parent purchase's Sum and share columns are not
        /// recalculated here.
        /// </summary>
        public static async Task<bool> DeleteItem(int id)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                using (SqlCommand cmd_item = new SqlCommand("DELETE FROM [items] WHERE Id=@Id", con))
                {
                    cmd_item.Parameters.AddWithValue("@Id", id);
                    await cmd_item.ExecuteNonQueryAsync();
                }

                con.Close();

                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Recomputes a purchase total from its items, stores it on the purchase and returns it, or
        /// null after an error; for items summing 3.5 and 6.5 the purchase Sum becomes 10 and 10 is
        /// returned.
        /// </summary>
        public static async Task<double?> UpdateSumPurchaseBasedOnAllSumItems_AUTO(int PurchaseId)
        {
            try
            {
                double resultSum = 0;
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                using (SqlCommand command = new SqlCommand("SELECT SUM([Sum]) FROM items WHERE PurchaseId = @PurchaseId", con))
                {
                    command.Parameters.AddWithValue("@PurchaseId", PurchaseId);
                    object resultSumobj = await command.ExecuteScalarAsync();
                    // SUM over zero matching rows gives NULL, which arrives as DBNull, so a
                    // purchase without items gets total 0; the cast needs Sum to be a float
                    // column.
                    resultSum = resultSumobj == DBNull.Value ? 0 : (double)resultSumobj;
                }
                // The same connection object is closed and reopened between the read and the
                // write; the total computed in between is carried in resultSum.
                con.Close();

                con.Open();
                using (SqlCommand cmd_update = new SqlCommand("UPDATE [purchases] SET sum=@sum WHERE Id=@PurchaseId", con))
                {
                    cmd_update.Parameters.AddWithValue("@PurchaseId", PurchaseId);
                    cmd_update.Parameters.AddWithValue("@sum", resultSum);
                    await cmd_update.ExecuteNonQueryAsync();
                }
                con.Close();
                return resultSum;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// For each configured user, sums that user's share column over the purchase's items,
        /// passes the sum through ToFormatOfCurrency, writes it into the purchase's column of the
        /// same name and returns the pairs; with no users configured it returns an empty list
        /// without opening the connection.
        /// </summary>
        public static async Task<List<PartOfPurchaseClass>> UpdatePartSumPurchaseOfUsers(int PurchaseId)
        {
            try
            {
                List<PartOfPurchaseClass> returnlist = new List<PartOfPurchaseClass>();
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                if (MySettings.Settings.Users != null)
                {
                    con.Open();

                    foreach (var it in MySettings.Settings.Users)
                    {
                        // Column names cannot be SQL parameters, so the bracketed name is built
                        // into the text; for user 7 it is [PartPurchase|7], and a user without
                        // such a column makes the query throw and the method return null.
                        string column_name = $"[{left_part_name_column}|{it.Id}]";

                        double resultSum = 0;
                        using (SqlCommand command = new SqlCommand($"SELECT SUM({column_name}) FROM [items] WHERE PurchaseId = @PurchaseId", con))
                        {
                            command.Parameters.AddWithValue("@PurchaseId", PurchaseId);

                            object resultSumobj = await command.ExecuteScalarAsync();
                            // No items, or all shares NULL, gives DBNull and therefore 0, which is
                            // still written to the purchase row and returned.
                            resultSum = resultSumobj == DBNull.Value ? 0 : ((double)resultSumobj).ToFormatOfCurrency();

                            returnlist.Add(new PartOfPurchaseClass() { Key = it, Value = resultSum });
                        }

                        // Both commands run sequentially on the one open connection; the scalar
                        // reader is finished before the update is sent.
                        using (SqlCommand cmd_update = new SqlCommand($"UPDATE [purchases] SET {column_name}=@part_sum WHERE Id=@PurchaseId", con))
                        {
                            cmd_update.Parameters.AddWithValue("@PurchaseId", PurchaseId);
                            cmd_update.Parameters.AddWithValue("@part_sum", resultSum);
                            await cmd_update.ExecuteNonQueryAsync();
                        }
                    }

                    con.Close();
                }

                return returnlist;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// Sets the purchase total to the given value without looking at its items; returns true
        /// even if no purchase has this Id.
        /// </summary>
        public static async Task<bool> UpdateSumPurchase(int PurchaseId, double sum)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                using (SqlCommand cmd_update = new SqlCommand("UPDATE [purchases] SET sum=@sum WHERE Id=@PurchaseId", con))
                {
                    cmd_update.Parameters.AddWithValue("@PurchaseId", PurchaseId);
                    cmd_update.Parameters.AddWithValue("@sum", sum);
                    await cmd_update.ExecuteNonQueryAsync();
                }
                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Inserts one item under purchaseid and returns its new Id, or -1 if anything fails;
        /// Category and share columns stay NULL and the purchase total is not updated.
        /// </summary>
        public static async Task<int> AddItem(int purchaseid, ItemClass t)
        {
            int result = -1;
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                using (SqlCommand cmd_purchase = new SqlCommand("INSERT INTO [items] (PurchaseId,Quantity,Name,Price,Sum) VALUES(@PurchaseId,@Quantity,@Name,@Price,@Sum);" +
                                                                "SELECT CAST(scope_identity() AS int)", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@PurchaseId", purchaseid);
                    cmd_purchase.Parameters.AddWithValue("@Quantity", t.quantity);
                    cmd_purchase.Parameters.AddWithValue("@Name", t.name);
                    cmd_purchase.Parameters.AddWithValue("@Price", t.price);
                    cmd_purchase.Parameters.AddWithValue("@Sum", t.sum);
                    var val = await cmd_purchase.ExecuteScalarAsync();
                    result = (int)val;
                }
                con.Close();
                return result;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return result;
            }
        }

        /// <summary>
        /// Возвращает true, если такая покупка уже существует
        /// </summary>
        public static async Task<bool> CheckExistPurchase(DateTime dt, double totalsum)
        {
            using SqlConnection con = new SqlConnection();
            // Unlike most methods here there is no try/catch, so a connection or query error
            // propagates to the caller; in AddPurchase that is its own catch.
            con.ConnectionString = DB.Conn;
            // A purchase counts as existing only when both the date and the sum match exactly;
            // both sides are cast to datetime, so dt is compared at that type's precision.
            using (SqlCommand cmd_check = new SqlCommand("SELECT COUNT(*) from [purchases] where cast(dt as datetime) = cast(@dt as datetime) and sum=@sum", con))
            {
                con.Open();
                cmd_check.Parameters.AddWithValue("@dt", dt);
                cmd_check.Parameters.AddWithValue("@sum", totalsum);
                int cnt = (int)await cmd_check.ExecuteScalarAsync();
                con.Close();
                if (cnt > 0)
                    return true;
                else return false;
            }
        }

        /// <param name="who">Кто покупал?</param>
        public static async Task<KeyValuePair<CallbackPurchasesAdding, PurchaseClass>> AddPurchase(User who, PurchaseClass t)
        {
            // Returns a pair of outcome and purchase: AlreadyExist with null when a purchase with
            // the same date and sum exists, Error with null after a shown exception, otherwise
            // Success with t whose Ids, payer and totals have been filled in.
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;


                // The duplicate check runs on its own connection before con is opened, and
                // returning here inserts nothing.
                if (await DB.CheckExistPurchase(t.dt, t.sum))
                {
                    return new KeyValuePair<CallbackPurchasesAdding, PurchaseClass>(CallbackPurchasesAdding.AlreadyExist, null);
                }
                else
                {
                    con.Open();

                    // A null buyer is stored as payer -1.
                    long who_id = who == null ? -1 : who.Id;

                    #region select user if exist
                    // When exactly one user is configured, that user replaces whatever buyer was
                    // passed in, including null.
                    if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1)
                    {
                        var firstUser = MySettings.Settings.Users.First();
                        who_id = firstUser.Id;
                        who = firstUser;
                    }
                    #endregion

                    using (SqlCommand cmd_purchase = new SqlCommand("INSERT INTO [purchases] (WhoPaid,Dt,Sum,Name) VALUES(@WhoPaid,@Dt,@Sum,@Name);" +
                                                                    "SELECT CAST(scope_identity() AS int)", con))
                    {
                        cmd_purchase.Parameters.AddWithValue("@WhoPaid", who_id);
                        cmd_purchase.Parameters.AddWithValue("@Dt", t.dt);
                        cmd_purchase.Parameters.AddWithValue("@Sum", t.sum);
                        // A null name is stored as a fixed placeholder text instead of NULL.
                        cmd_purchase.Parameters.AddWithValue("@Name", t.name == null ? "[Без имени]" : t.name);
                        // The new purchase Id must be known before the items are inserted, because
                        // each item row references it through PurchaseId.
                        t.id = (int)await cmd_purchase.ExecuteScalarAsync();
                        t.setwhopaid = who_id;
                    }

                    // Items are inserted one by one on the same open connection; each scalar
                    // reader finishes before the next command, and every item gets the purchase's
                    // Id, payer and total copied onto the in-memory object.
                    foreach (var it in t.items)
                    {
                        using (SqlCommand cmd_item = new SqlCommand("INSERT INTO [items] (PurchaseId,Quantity,Name,Price,Sum) VALUES(@PurchaseId,@Quantity,@Name,@Price,@Sum);" +
                                                                        "SELECT CAST(scope_identity() AS int)", con))
                        {
                            cmd_item.Parameters.AddWithValue("@PurchaseId", t.id);
                            cmd_item.Parameters.AddWithValue("@Quantity", it.quantity);
                            cmd_item.Parameters.AddWithValue("@Name", it.name);
                            cmd_item.Parameters.AddWithValue("@Price", it.price);
                            cmd_item.Parameters.AddWithValue("@Sum", it.sum);
                            it.id = (int)await cmd_item.ExecuteScalarAsync();
                            it.setwhopaid = who_id;
                            it.purchaseid = t.id;
                            it.totalsum = t.sum;
                        }
                    }
                    // The connection is closed before the share updates, which open their own
                    // connections through DependItems and DependPurchase.
                    con.Close();

                    // Share assignment happens only with exactly one configured user: each item is
                    // given its whole sum as that user's share.
                    if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() == 1)
                    {
                        bool Depend = false;
                        bool DependAll = true;

                        foreach (var it in t.items)
                        {
                            ObservableCollection<PartOfPurchaseClass> part = new ObservableCollection<PartOfPurchaseClass>()
                            {
                                new PartOfPurchaseClass() { Key=it.getwhopaid,Value=it.sum,WhoPaid=it.getwhopaid }
                            };

                            // Depend is overwritten on every pass, so after the loop it holds only
                            // the last item's outcome, while DependAll turns false once any item
                            // fails.
                            Depend = await DependItems(it.id, part);

                            if (Depend)
                            {
                                it.PartPurchaseOfUsers = part;
                                it.isdepended = true;
                            }
                            else DependAll = false;

                        }

                        // The purchase is marked only if there was at least one item and every
                        // item update succeeded; with zero items Depend stays false and the
                        // purchase is left unmarked. For three items all succeeding, the purchase
                        // share becomes t.sum.
                        if (Depend && DependAll)
                        {
                            ObservableCollection<PartOfPurchaseClass> part =
                                new ObservableCollection<PartOfPurchaseClass>()
                            {
                                new PartOfPurchaseClass() { Key=t.getwhopaid,Value=t.sum,WhoPaid=t.getwhopaid }
                            };

                            // DependPurchase also sets isdepended=1 in the database, so the
                            // in-memory flag below mirrors the stored one.
                            bool Dependp = await DependPurchase(t.id, part);
                            if (Dependp)
                            {
                                t.PartPurchaseOfUsers = part;
                                t.isdepended = true;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return new KeyValuePair<CallbackPurchasesAdding, PurchaseClass>(CallbackPurchasesAdding.Error, null);
            }
            // Reached only when no exception occurred and the duplicate check did not return
            // early.
            return new KeyValuePair<CallbackPurchasesAdding, PurchaseClass>(CallbackPurchasesAdding.Success, t);
        }

        /// <summary>
        /// Изменить ID покупки у всех item
        /// </summary>
        private static async Task<bool> ChangeIDPurchaseOfItem(int old_PurchaseID, int new_PurchaseID)
        {
            // Moves every item of the old purchase to the new one in a single UPDATE; returns true
            // even when the old purchase had no items.
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                using (SqlCommand cmd_update = new SqlCommand("UPDATE [items] SET purchaseid=@new WHERE purchaseID=@old", con))
                {
                    cmd_update.Parameters.AddWithValue("@old", old_PurchaseID);
                    cmd_update.Parameters.AddWithValue("@new", new_PurchaseID);
                    await cmd_update.ExecuteNonQueryAsync();
                }
                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Объединяет покупки
        /// </summary>
        /// <param name="PurchaseIDs">ID покупок</param>
        public static async Task<bool> UnionPurchases(int[] PurchaseIDs)
        {
            // Merges purchases into the first Id: for every other Id, its items are moved to the
            // first purchase and only then is its row deleted. For [4, 9, 12] the items of 9 and
            // 12 end up under 4 and rows 9 and 12 are gone; the target's Sum and share columns are
            // not recalculated here. Fewer than two Ids return false and change nothing.
            bool isok = false;

            if (PurchaseIDs.Count() > 1)
            {
                int origin_id = PurchaseIDs[0];
                isok = true;

                var purchasescut = PurchaseIDs.Skip(1);
                foreach (var it in purchasescut)
                {
                    // A purchase is deleted only after its items moved, so a failed move keeps it
                    // and its items; the loop still goes on with the remaining Ids and the result
                    // becomes false.
                    if (await DB.ChangeIDPurchaseOfItem(it, origin_id))
                    {
                        if (!await DB.DeleteOnlyPurchase(it))
                        {
                            isok = false;
                        }
                    }
                    else { isok = false; }
                }

            }


            return isok;
        }


        /// <summary>
        /// Writes each share value into the item's column for that user, one UPDATE per entry on
        /// one connection; returns true when all updates ran, and an exception midway leaves
        /// earlier columns written and returns false.
        /// </summary>
        public static async Task<bool> DependItems(int Id, IEnumerable<PartOfPurchaseClass> part)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                // Entries whose Key.Id is -2 are dropped before any SQL is built, so no column
                // name with that Id is ever formed here.
                part = part.Where(x => x.Key.Id != -2);
                foreach (var it in part)
                {
                    // The user Id is embedded in the column name, so a user lacking a share column
                    // makes this update throw and the method return false.
                    string cmd = $"UPDATE [items] SET [{left_part_name_column}|{it.Key.Id}]=@part WHERE Id=@Id";

                    using (SqlCommand cmd_update = new SqlCommand(cmd, con))
                    {
                        cmd_update.Parameters.AddWithValue("@part", it.Value);
                        cmd_update.Parameters.AddWithValue("@Id", Id);
                        await cmd_update.ExecuteNonQueryAsync();
                    }
                }

                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Same as DependItems but on the purchases table, and each UPDATE also sets isdepended=1;
        /// there is no -2 filter here, and an empty part runs nothing, returns true and leaves
        /// isdepended unchanged.
        /// </summary>
        public static async Task<bool> DependPurchase(int Id, IEnumerable<PartOfPurchaseClass> part)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();
                foreach (var it in part)
                {
                    string cmd = $"UPDATE [purchases] SET [{left_part_name_column}|{it.Key.Id}]=@part, isdepended=1 WHERE Id=@Id";

                    using (SqlCommand cmd_update = new SqlCommand(cmd, con))
                    {
                        cmd_update.Parameters.AddWithValue("@part", it.Value);
                        cmd_update.Parameters.AddWithValue("@Id", Id);
                        await cmd_update.ExecuteNonQueryAsync();
                    }
                }

                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Returns a map from item Id to category for items with Id above 0; items whose Category
        /// is NULL are left out of the map.
        /// </summary>
        public static async Task<Dictionary<int, int>> GetAllItemsForCheckCategories()
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                Dictionary<int, int> list = new Dictionary<int, int>();

                using (SqlCommand cmd_items = new SqlCommand("SELECT id,Category FROM items WHERE id > 0", con))
                {
                    using (SqlDataReader reader = await cmd_items.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            if (reader["Category"] != DBNull.Value)
                            {
                                // Dictionary.Add throws on a repeated key, which would end in the
                                // catch and return null.
                                list.Add((int)reader["id"], (int)reader["Category"]);
                            }
                        }
                    }
                }

                con.Close();
                return list;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// Clears the category of one item; errors are shown but not reported back, since the
        /// method returns no value.
        /// </summary>
        public static async Task UndefindedToNull(int id)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                using (SqlCommand cmd_update = new SqlCommand("UPDATE items SET Category=NULL WHERE id = @id", con))
                {
                    cmd_update.Parameters.AddWithValue("@id", id);
                    await cmd_update.ExecuteNonQueryAsync();
                }

                con.Close();
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
            }
        }
        /// <summary>
        /// Returns the Ids of all purchases above 0 and a map from every item Id above 0 to its
        /// PurchaseId, read by two queries on the same connection object, or null after an error.
        /// </summary>
        public static async Task<Tuple<List<int>, Dictionary<int, int>>> GetAllPurchaseAndItems()
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                List<int> list_purchases = new List<int>();

                using (SqlCommand cmd_items = new SqlCommand("SELECT id FROM purchases WHERE id > 0", con))
                {
                    using (SqlDataReader reader = await cmd_items.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            list_purchases.Add((int)reader["id"]);
                        }
                    }
                }

                con.Close();
                con.Open();

                Dictionary<int, int> list_items = new Dictionary<int, int>();

                using (SqlCommand cmd_items = new SqlCommand("SELECT id,purchaseid FROM items WHERE id > 0", con))
                {
                    using (SqlDataReader reader = await cmd_items.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The (int) cast on purchaseid requires a non-NULL value; a NULL there
                            // ends in the catch and returns null for both collections.
                            list_items.Add((int)reader["id"], (int)reader["purchaseid"]);
                        }
                    }
                }

                con.Close();

                return Tuple.Create(list_purchases, list_items);
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// Stores a category number on one item; returns true even when no item has this Id.
        /// </summary>
        public static async Task<bool> SaveCategory(int Id, int category)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                using (SqlCommand command = new SqlCommand("UPDATE [items] SET Category=@Category WHERE Id=@Id", con))
                {
                    command.Parameters.AddWithValue("@Category", category);
                    command.Parameters.AddWithValue("@Id", Id);
                    await command.ExecuteNonQueryAsync();
                }

                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Appends a transaction history row; for TypeHistory.Расход the sum is stored negated, so
        /// 250 becomes -250, every other type keeps its sign, and the type is stored as its integer
        /// value.
        /// </summary>
        public static async Task<bool> AddHistory(User who, double sum, DateTime dt, TypeHistory type)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                using (SqlCommand command = new SqlCommand("INSERT INTO [historyoftransactions] (who,sum,dt,type) VALUES(@who,@sum,@dt,@type)", con))
                {
                    // A null who throws here, and unlike most methods the dialog shows the full
                    // exception text rather than only the message.
                    command.Parameters.AddWithValue("@who", who.Id);
                    command.Parameters.AddWithValue("@sum", type == TypeHistory.Расход ? -sum : sum);
                    command.Parameters.AddWithValue("@dt", dt);
                    command.Parameters.AddWithValue("@type", (int)type);
                    await command.ExecuteNonQueryAsync();
                }

                con.Close();
                return true;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Returns the newest lastcount history rows, ordered by dt descending; TOP accepts the
        /// parameter because it is wrapped in parentheses, and lastcount 0 yields an empty list.
        /// </summary>
        public static async Task<List<HistoryOfTransactionsClass>> GetHistory(int lastcount)
        {
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                List<HistoryOfTransactionsClass> list = new List<HistoryOfTransactionsClass>();

                using (SqlCommand cmd_items = new SqlCommand("SELECT TOP(@lastcount) * FROM historyoftransactions WHERE id > 0 ORDER BY dt DESC", con))
                {
                    cmd_items.Parameters.AddWithValue("@lastcount", lastcount);
                    using (SqlDataReader reader = await cmd_items.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            TypeHistory typevalue;
                            // The stored integer is turned back into TypeHistory through its
                            // string form; rows are added only when that parse succeeds.
                            bool tryparse = Enum.TryParse<TypeHistory>(((int)reader["type"]).ToString(), out typevalue);

                            if (tryparse)
                            {
                                list.Add(new HistoryOfTransactionsClass()
                                {
                                    dt = (DateTime)reader["dt"],
                                    sum = (double)reader["sum"],
                                    setwhopaid = (long)reader["who"],
                                    type = typevalue
                                });
                            }
                        }
                    }
                }

                con.Close();
                return list;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }

        /// <summary>
        /// Sums one user's share column over all purchases in dt's year; no matching rows or only
        /// NULLs give 0, and an error, such as a user without that column, returns -1 after the
        /// dialog.
        /// </summary>
        public static async Task<double> GetSumPurchasesYearOfUser(DateTime dt, long id)
        {
            double result = -1;
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                // The column name is assembled from the prefix and id because identifiers cannot
                // be parameters; for id 3 the query sums [PartPurchase|3].
                using (SqlCommand cmd_purchase = new SqlCommand("SELECT SUM([" + left_part_name_column + "|" + id.ToString() + "]) FROM [purchases] WHERE YEAR(cast(dt as date)) = YEAR(cast(@dtnow as date))", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@dtnow", dt);

                    object valueobj = await cmd_purchase.ExecuteScalarAsync();

                    if (valueobj == DBNull.Value)
                    {
                        result = 0;
                    }
                    else result = ((double)valueobj).ToFormatOfCurrency();

                }

                con.Close();

                return result;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return result;
            }
        }

        /// <summary>
        /// Sums the incomes recorded for user id in dt's year; NULL from an empty set becomes 0,
        /// and -1 signals an error that was already shown.
        /// </summary>
        public static async Task<double> GetSumIncomesYearOfUser(DateTime dt, long id)
        {
            double result = -1;
            try
            {
                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                using (SqlCommand cmd_purchase = new SqlCommand("SELECT SUM([Sum]) FROM [Incomes] WHERE YEAR(cast(dt as date)) = YEAR(cast(@dtnow as date)) AND Who=@Who", con))
                {
                    cmd_purchase.Parameters.AddWithValue("@dtnow", dt);
                    cmd_purchase.Parameters.AddWithValue("@Who", id);
                    object valueobj = await cmd_purchase.ExecuteScalarAsync();

                    if (valueobj == DBNull.Value)
                    {
                        result = 0;
                    }
                    else result = ((double)valueobj).ToFormatOfCurrency();

                }

                con.Close();

                return result;
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return result;
            }
        }

        /// <summary>
        /// Searches items of marked purchases (IsDepended=1) in the month or year of dt, by name
        /// text, by category or by both, and returns the matching items flattened into one
        /// collection, or null after an error. For the two category modes category must be
        /// non-null, since its Id is read while choosing the query.
        /// </summary>
        public static async Task<ObservableCollection<ItemClass>> SearchItems(DateTime dt, PeriodDate period, TypeSearching type, string searching_text, MyCategoryClass category = null)
        {
            try
            {
                #region for purchases

                using SqlConnection con = new SqlConnection();
                con.ConnectionString = DB.Conn;
                con.Open();

                List<PurchaseClass> purchases = new List<PurchaseClass>();

                string textpurchases = "";
                switch (period)
                {
                    case PeriodDate.Месяц:
                        {
                            // Only purchases flagged IsDepended=1 take part, so purchases that
                            // were never split between users are never searched.
                            textpurchases = "SELECT * FROM [purchases] WHERE MONTH(cast(dt as date)) = MONTH(cast(@dtnow as date)) " +
                                   "AND YEAR(cast(dt as date)) = YEAR(cast(@dtnow as date)) AND IsDepended=1";

                            break;
                        }
                    case PeriodDate.Год:
                        {
                            textpurchases = "SELECT * FROM [purchases] WHERE YEAR(cast(dt as date)) = YEAR(cast(@dtnow as date)) AND IsDepended=1";

                            break;
                        }
                }

                using (SqlCommand cmd_purchase = new SqlCommand(textpurchases, con))
                {
                    cmd_purchase.Parameters.AddWithValue("@dtnow", dt.Date);
                    using (SqlDataReader reader = await cmd_purchase.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            ObservableCollection<ItemClass> items = new ObservableCollection<ItemClass>();

                            #region get items by purchase
                            using SqlConnection con_items = new SqlConnection();
                            con_items.ConnectionString = DB.Conn;
                            con_items.Open();

                            string textitems = "";
                            switch (type)
                            {
                                case TypeSearching.OnlyText:
                                    {
                                        // The text is wrapped in % wildcards on the server side; a
                                        // null searching_text is sent as an empty string, which
                                        // makes the pattern %% and matches every item name of the
                                        // purchase.
                                        textitems = "SELECT * FROM [items] WHERE PurchaseId=@Id AND Name LIKE (N'%' + @Text + N'%')";
                                        break;
                                    }
                                case TypeSearching.OnlyCategories:
                                    {
                                        // Category Id -1 stands for an item stored with NULL
                                        // Category, matching how the readers here pass -1 to
                                        // ReturnCategoriesFor_db for NULL.
                                        if (category.Id != -1)
                                        {
                                            textitems = "SELECT * FROM [items] WHERE PurchaseId=@Id AND Category=@Category";
                                        }
                                        else
                                        {
                                            textitems = "SELECT * FROM [items] WHERE PurchaseId=@Id AND Category is NULL";
                                        }

                                        break;
                                    }
                                case TypeSearching.CategoriesAndText:
                                    {
                                        if (category.Id != -1)
                                        {
                                            textitems = "SELECT * FROM [items] WHERE PurchaseId=@Id AND Name LIKE (N'%' + @Text + N'%') AND Category=@Category";
                                        }
                                        else
                                        {
                                            textitems = "SELECT * FROM [items] WHERE PurchaseId=@Id AND Name LIKE (N'%' + @Text + N'%') AND Category is NULL";
                                        }

                                        break;
                                    }
                            }

                            using (SqlCommand cmd_select_items = new SqlCommand(textitems, con_items))
                            {
                                cmd_select_items.Parameters.AddWithValue("@Id", (int)reader["Id"]);
                                // Parameters are added only when the chosen SQL text refers to
                                // them, because the text depends on both the search type and the
                                // category.
                                if (textitems.Contains("@Text"))
                                    cmd_select_items.Parameters.AddWithValue("@Text", searching_text ?? "");
                                if (textitems.Contains("@Category"))
                                    cmd_select_items.Parameters.AddWithValue("@Category", category.Id);
                                using (SqlDataReader reader_items = await cmd_select_items.ExecuteReaderAsync())
                                {
                                    while (await reader_items.ReadAsync())
                                    {
                                        // Items are built exactly as in GetPurchases, but they do
                                        // not get a back-link to a purchase object here.
                                        items.Add(new ItemClass()
                                        {
                                            id = (int)reader_items["Id"],
                                            purchaseid = (int)reader_items["PurchaseId"],
                                            dt = (DateTime)reader["Dt"],
                                            quantity = (double)reader_items["Quantity"],
                                            name = (string)reader_items["Name"],
                                            price = (double)reader_items["Price"],
                                            sum = (double)reader_items["Sum"],
                                            totalsum = (double)reader["Sum"],
                                            category = await MyCategories.ReturnCategoriesFor_db((reader_items["Category"] == DBNull.Value ? -1
                                                                                                : (int)reader_items["Category"])),
                                            setwhopaid = (long)reader["WhoPaid"],
                                            purchasename = (string)reader["Name"],
                                            isdepended = ((reader["IsDepended"] == DBNull.Value ? 0 : (int)reader["IsDepended"]) == 0) ? false : true,
                                            PartPurchaseOfUsers = DB.GetPartPurchaseOfUsers(reader_items),
                                        });
                                    }
                                }
                            }

                            con_items.Close();
                            #endregion


                            // Purchases with no matching items are skipped, so only the items that
                            // matched reach the result.
                            if (items != null && items.Count > 0)
                            {
                                purchases.Add(new PurchaseClass()
                                {
                                    id = (int)reader["Id"],
                                    setwhopaid = (long)reader["WhoPaid"],
                                    dt = (DateTime)reader["Dt"],
                                    sum = (double)reader["Sum"],
                                    name = (string)reader["Name"],
                                    items = items,
                                    PartPurchaseOfUsers = DB.GetPartPurchaseOfUsers(reader),
                                    isdepended = ((reader["IsDepended"] == DBNull.Value ? 0 : (int)reader["IsDepended"]) == 0) ? false : true,
                                });
                            }
                        }
                    }
                }


                con.Close();
                #endregion

                // Flattens the items of all kept purchases, in purchase order, into one
                // collection.
                return new ObservableCollection<ItemClass>(purchases.SelectMany(x => x.items));
            }
            catch (Exception e)
            {
                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return null;
            }
        }


        /// <summary>
        ///  Меняет id в столбец PartPurchase|id ,или удаляет столбец
        /// </summary>
        /// <param name="new_id">-1 - нет, -2 нету смены, если 0 - безымянный, иначе есть такой пользователь</param>
        /// <param name="type">1-создать, 2-удалить, 3-переименовать</param>
        public static async Task<bool> ChangeUserID(long id, long new_id, TypeChangeColumn type)
        {
            // Changes the per-user share columns in both tables: ADD creates a nullable float
            // column, DROP removes it, RENAME moves it from id to new_id. The connection is not in
            // a using block, so each path closes it explicitly, including the catch.
            SqlConnection con = new SqlConnection();
            con.ConnectionString = DB.Conn;

            try
            {
                con.Open();
                string text = null;

                switch (type)
                {
                    case TypeChangeColumn.ADD:
                        {
                            // The names are double-quoted because of the pipe, which relies on
                            // QUOTED_IDENTIFIER being on; both ALTERs run in one batch.
                            text = $"ALTER TABLE [Purchases] ADD \"{left_part_name_column}|{id}\" float NULL;ALTER TABLE [Items] ADD \"{left_part_name_column}|{id}\" float NULL";
                            break;
                        }
                    case TypeChangeColumn.DROP:
                        {
                            text = $"ALTER TABLE [Purchases] DROP COLUMN \"{left_part_name_column}|{id}\"";
                            string cmd_2 = $"ALTER TABLE [Items] DROP COLUMN \"{left_part_name_column}|{id}\"";

                            int res_1 = 0;
                            int res_2 = 0;

                            // Each DROP sits in its own try with the error swallowed, so a column
                            // missing in one table does not stop the drop in the other.
                            try
                            {
                                using (SqlCommand cmd_1 = new SqlCommand(text, con))
                                {
                                    res_1 = await cmd_1.ExecuteNonQueryAsync();
                                }
                            }
                            catch { }

                            try
                            {
                                using (SqlCommand cmd_2_ = new SqlCommand(cmd_2, con))
                                {
                                    res_2 = await cmd_2_.ExecuteNonQueryAsync();
                                }
                            }
                            catch { }

                            con.Close();

                            // ExecuteNonQuery returns -1 for DDL statements, so -1 marks a drop
                            // that ran; the result is true if at least one table lost its column.
                            // For a column present only in Items, res_1 stays 0 and res_2 is -1,
                            // giving true.
                            if (res_1 == -1 || res_2 == -1)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    case TypeChangeColumn.RENAME:
                        {
                            // sp_rename takes the old name qualified with the schema and table,
                            // and the new bare column name; for id 3 and new_id 8 both tables get
                            // PartPurchase|8 in place of PartPurchase|3.
                            text = $"EXEC sp_rename 'dbo.purchases.{left_part_name_column}|{id}', '{left_part_name_column}|{new_id}', 'COLUMN';" +
                                $"EXEC sp_rename 'dbo.items.{left_part_name_column}|{id}', '{left_part_name_column}|{new_id}', 'COLUMN';";
                            break;
                        }
                }

                // Runs the ADD or RENAME batch, since the DROP case has already returned; an
                // unhandled type leaves text null, executing it throws and the catch returns
                // false.
                using (SqlCommand cmd = new SqlCommand(text, con))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                con.Close();

                return true;
            }
            catch (Exception e)
            {
                con.Close();

                // A duplicate column on ADD produces a dedicated message, after which control
                // still falls through to the general dialog below, so the user sees both dialogs
                // and gets false.
                if (e.Message.Contains("must be unique"))
                {
                    MyDialog.Show("Название таблицы не уникально, добавление невозможно.", MyDialogWindow.TypeMyDialog.OK);
                }

                // An error about a missing object counts as success and returns true without the
                // general dialog.
                if (e.Message.Contains("does not exist"))
                {
                    return true;
                }

                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
                return false;
            }
        }

        /// <summary>
        /// Добавить все отсутствующие имена столбцов пользователей
        /// </summary>
        public static async Task FillUnusedColumnsUsers()
        {
            // Reads the column names of the purchases and items tables and, for every column whose
            // text after the last pipe parses as a long, adds a User with that Id to the settings
            // if none exists yet; the settings are only changed in memory here.
            SqlConnection con = new SqlConnection();
            con.ConnectionString = DB.Conn;

            try
            {
                con.Open();

                // The table name is matched as a string in INFORMATION_SCHEMA; whether Purchases
                // and items match tables stored with different letter case depends on the database
                // collation.
                string cmd_1_text = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = N'Purchases'";
                List<string> purchases_names_columns = new List<string>();

                using (SqlCommand cmd = new SqlCommand(cmd_1_text, con))
                {
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            purchases_names_columns.Add((string)reader["COLUMN_NAME"]);
                        }
                    }
                }

                string cmd_2_text = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = N'items'";
                List<string> items_names_columns = new List<string>();

                using (SqlCommand cmd = new SqlCommand(cmd_2_text, con))
                {
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            items_names_columns.Add((string)reader["COLUMN_NAME"]);
                        }
                    }
                }

                #region если в базе есть, а в настройках ещё нет - добавляем
                // Creates the user list when absent, so the additions below always have a
                // collection to go into.
                if (MySettings.Settings.Users == null)
                {
                    MySettings.Settings.Users = new ObservableCollection<User>();
                }

                // Every purchases column is examined once per items column, so if items returns no
                // columns the purchases columns are never examined; the Id check prevents
                // duplicates, so repeated passes add nothing more.
                foreach (var it in purchases_names_columns)
                {
                    foreach (var it2 in items_names_columns)
                    {
                        if (it.Contains("|"))
                        {
                            // Only the text after the last pipe is parsed: PartPurchase|12 yields
                            // 12 and adds user 12 if missing, while a non-numeric suffix is
                            // skipped.
                            if (long.TryParse(it.Split('|').Last(), out long resparse) && MySettings.Settings.Users != null &&
                                MySettings.Settings.Users.Where(x => x.Id == resparse).Count() == 0)
                            {
                                MySettings.Settings.Users.Add(new User()
                                {
                                    Id = resparse,
                                    Name = "[Неиспользуемый в базе]"
                                });
                            }
                        }

                        if (it2.Contains("|"))
                        {
                            if (long.TryParse(it2.Split('|').Last(), out long resparse) && MySettings.Settings.Users != null &&
                                MySettings.Settings.Users.Where(x => x.Id == resparse).Count() == 0)
                            {
                                // Users found only through the items table are added the same way,
                                // with the same fixed placeholder name.
                                MySettings.Settings.Users.Add(new User()
                                {
                                    Id = resparse,
                                    Name = "[Неиспользуемый в базе]"
                                });
                            }
                        }
                    }
                }
                #endregion


                con.Close();
            }
            catch (Exception e)
            {
                // Closes the connection the try opened, since it is not wrapped in a using block,
                // then shows the error; nothing is returned, so callers cannot tell whether the
                // scan finished.
                con.Close();

                MyDialog.Show(e.Message.ToString(), MyDialogWindow.TypeMyDialog.OK);
            }
        }

    }
}
