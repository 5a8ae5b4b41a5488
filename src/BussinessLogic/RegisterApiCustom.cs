/*
 * One subscriber's cached access entry: its name, allowed hosts, API sequence codes and allow-all
 * flag. SyncApiSubscriberCustom fills these, and Newtonsoft writes the lowercase names as the JSON
 * keys.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;
using System.Collections.Generic;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class RegisterApiCustom
    {
        public string appname { get; set; }
        public string domains { get; set; }
        public List<string> seq_codes { get; set; }
        public bool allowAll { get; set; }
    }
}
