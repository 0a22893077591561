/*
 * Settings for creating classes in an organ, with defaults filled in when the object is built.
 */
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    public class AddClassDto
    {
        public int OrganId { get; set; }

        public string ClassNamePrefix { get; set; }//班级名称前缀 比如 阳光, 彩虹 等等 

        /// <summary>
        /// Taken from the clock when the object is built, so it holds the local year at that
        /// moment.
        /// </summary>
        public int InitYear { get; set; }= System.DateTime.Now.Year;

        public int InitMonth { get; set; } = 9;

        public OrganClassLevel InitAgeRange { get; set; }= OrganClassLevel.Middle;//年级范围

        public bool? ShowClassAgeStr { get; set; } = true;

        public string ClassNumber { get; set; } = "";//比如: 1,2,3,4,5    

        /// <summary>
        /// Comma-separated list; the default has four entries.
        /// </summary>
        public string ClassNameSequence {  get; set; } = "托,小,中,大";

        public string CustomClassName {  get; set; } = "";//自定义班级名称
    }
}
