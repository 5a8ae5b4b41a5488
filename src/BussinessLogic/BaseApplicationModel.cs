/*
 * Holds seven of AmApplication's columns under the same names, so AutoMap from an AmApplication
 * fills each one and drops ApiAdvancedConfig and DocumentConfig.
 */
using System;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class BaseApplicationModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string BasePath { get; set; }

        public string Region { get; set; }

        public string Type { get; set; }

        public string TRANGTHAIDANGKY { get; set; }
    }
}
