/*
 * SQLite row holding one date string, which is also its primary key.
 */
using SQLite;

namespace QrXpress
{
    [Table("lastResetDate")]
    public class LastResetDate
    {
        [PrimaryKey]
        [Column("date")]
        public string date { get; set; }

    }
}
