/*
 * Holds seven of AmApi's columns under the same names, so AutoMap from an AmApi fills every
 * property and drops the service, policy and config columns.
 */
using System;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class BaseApiModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string SEQCODE { get; set; }

        public string Description { get; set; }

        public string Path { get; set; }

        public string HTTPMethod { get; set; }

        public string TRANGTHAIDANGKY { get; set; }
    }
}
