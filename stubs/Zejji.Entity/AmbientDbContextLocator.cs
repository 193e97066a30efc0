// Stands in for DbContextScope (not served): the context of the ambient scope.
using Microsoft.EntityFrameworkCore;

namespace Zejji.Entity
{
    public class AmbientDbContextLocator : IAmbientDbContextLocator
    {
        public TDbContext Get<TDbContext>() where TDbContext : DbContext
        {
            return DbContextScope.Ambient?.DbContexts.Get<TDbContext>();
        }
    }
}
