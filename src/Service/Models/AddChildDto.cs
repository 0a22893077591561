/*
 * Input data for adding a child. It holds the class the child joins, personal details such as
 * gender, names, birth date and avatar, and contact and address fields. It also holds name, phone,
 * job and workplace for each of father and mother. Only properties are declared here, with no
 * checks.
 */
using System;
using DRALAVAN.Lib.Data.Consts;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    public class AddChildDto
    {
        public long ClassId { get; set; }
        public Gender Gender { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string OtherName { get; set; }
        public DateTime BirthDate { get; set; }
        public string Avatar { get; set; }
        public string DistrictCode { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string EmergencyPhone { get; set; }
        public string Father { get; set; }
        public string FatherPhone { get; set; }
        public string FatherJob { get; set; }
        public string FatherWorkplace { get; set; }
        public string Mother { get; set; }
        public string MotherPhone { get; set; }
        public string MotherJob { get; set; }
        public string MotherWorkplace { get; set; }
    }
}
