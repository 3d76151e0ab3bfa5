using SQLite;

namespace QrXpress
{
    /// <summary>
    /// Changes made while the server could not be reached, waiting to be written to MySQL;
    /// transaction_date is DateTime.MinValue when no subscription waits.
    /// </summary>
    [Table("PendingTransactions")]
    public class PendingTransactions
    {
        [PrimaryKey][Column("id")] public string id { get; set; }
        [Column("used_gen_tokens")] public int used_gen_tokens { get; set; }
        [Column("save_tokens")] public int save_tokens { get; set; }
        [Column("beneficiary")] public int beneficiary { get; set; }
        [Column("transaction_date")] public DateTime transaction_date { get; set; }
        [Column("linked_email")] public string linked_email { get; set; }
    }
}
