/*
 * Row of the Company table. PublishPhysicalPath is the root that package folder names are appended
 * to, and CompanyCode keys the completion update.
 */
using System;

namespace SystemUpdateService.Dto
{
    public class CompanyDto
    {
        public int CompanyCode { get; set; }

        public int CustomerCode { get; set; }

        public bool NeedUpdate { get; set; }

        public int? GroupCode { get; set; }

        public DateTime? LastUpdateDate { get; set; }

        public string PublishPhysicalPath { get; set; }
    }
}
