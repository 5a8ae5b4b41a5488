/*
 * A subscriber returned by the business layer; it adds nothing to AmSubscriber, so it carries the
 * same properties.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class SubscriberModel : AmSubscriber
    {
    }
}
