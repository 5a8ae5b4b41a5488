/*
 * The same shape as the cached subscriber access entry, but carrying one sequence code instead of
 * a list.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class RegisterApiCustomSingle
    {
        public string appname { get; set; }
        public string domains { get; set; }
        public string seq_code { get; set; }
        public bool allowAll { get; set; }
    }
}
