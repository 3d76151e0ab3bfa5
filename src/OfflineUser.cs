/*
 * Maps each row of the SQLite table "offline_user" to an object, binding every property to its
 * named column and using the string id as primary key.
 */
using SQLite;

namespace QrXpress
{
    [Table("offline_user")]
    public class OfflineUser
    {
        [PrimaryKey][Column("id")] public string id { get; set; }
        [Column("paid")] public int paid { get; set; }
        /// <summary>
        /// Both dates are nullable, so a row may hold no date.
        /// </summary>
        [Column("sub_date")] public DateTime? sub_date { get; set; }
        [Column("sub_end")] public DateTime? sub_end { get; set; }
        [Column("used_gen_tokens")] public int used_gen_tokens { get; set; }
        [Column("save_tokens")] public int save_tokens { get; set; }
        [Column("linked_email")] public string linked_email { get; set; }
        [Column("beneficiary")] public int beneficiary { get; set; }
    }
}
