/*
 * Keeps one global configuration row in the database. GetAsync maps the first stored row into the
 * result, or returns a new default object when no row exists. SetAsync replaces that row with a
 * mapped copy of the request.
 */
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using GALREVAN.Framework.Common;

using GALREVAN.APIGateway.Admin.Infrastructure;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class GlobalConfigHandler : IGlobalConfigHandler
    {
        private readonly APIMngDbContext _context;
        public GlobalConfigHandler(APIMngDbContext context)
        {
            _context = context;
        }

        public async Task<AmGlobalConfig> GetAsync()
        {
            var getConfig = await _context.AmGlobalConfig.FirstOrDefaultAsync();
            if (getConfig == null)
            {
                return new AmGlobalConfig();
            }

            return AutoMapperUtils.AutoMap<AmGlobalConfig, AmGlobalConfig>(getConfig);
        }

        public async Task<AmGlobalConfig> SetAsync(AmGlobalConfig request)
        {
            AmGlobalConfig model = AutoMapperUtils.AutoMap<AmGlobalConfig, AmGlobalConfig>(request);

            var getConfig = await _context.AmGlobalConfig.FirstOrDefaultAsync();
            if (getConfig != null)
            {
                // The Remove and the Add are committed by one SaveChangesAsync, so the old row is
                // replaced in a single save rather than edited in place.
                _context.AmGlobalConfig.Remove(getConfig);
            }
            _context.AmGlobalConfig.Add(model);
            await _context.SaveChangesAsync();

            return AutoMapperUtils.AutoMap<AmGlobalConfig, AmGlobalConfig>(model);
        }
    }
}
