/*
 * Job definition extended with a list of custom parameters.
 */
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class JobDefinitionModel: JobDefinitionItem
    {
        /// <summary>
        /// Creates the list up front so it is non-null before anything is added.
        /// </summary>
        public JobDefinitionModel()
        {
            CustomParameters = new List<CustomParameterModel>();
        }


        public List<CustomParameterModel> CustomParameters { get; set; }

    }
}
