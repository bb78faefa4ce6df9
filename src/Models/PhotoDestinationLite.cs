using SQLite;

namespace GeoCampus.Models
{
    [Table("photodestination")]
    public class PhotoDestinationLite
    {
        [PrimaryKey, Column("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Local file of the photo: the default image until the photo is downloaded.
        /// </summary>
        [Column("CheminVersDestination")]
        public string CheminVersDestination { get; set; }
    }
}
