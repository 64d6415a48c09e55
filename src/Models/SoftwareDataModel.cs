/*
 * Plain data for one application entry: names, description, link, icon and an optional nested list
 * of declinations of the same shape, which SoftwareViewModel turns into child view models.
 */
using System.Collections.Generic;

namespace Manager.Core.Models
{
    public class SoftwareDataModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string Icon { get; set; }
        public List<SoftwareDataModel> Declinations { get; set; }

        public SoftwareDataModel()
        {
        }
    }
}
