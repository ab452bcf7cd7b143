/*
 * Contract for a data-access object tied to one entity type, holding a store, a statement builder
 * and the current entity, with write, lookup and paged, filtered query operations.
 */
using System.Collections.Generic;

namespace CyneZo
{
    public interface IDAC<TEntity>
    {
        VNDataStore VNDataStore { get; set; }

        SQLStatementBuilder QueryHelper { get; set; }

        TEntity Data { get; set; }

        int Insert();

        void Update();

        void Delete();

        TEntity FindEntityById(int id);

        IEnumerable<TEntity> Query(string queryField,
            string orderField, OrderDirection direction,
            int indexFrom, int count, string filter);

        IEnumerable<TEntity> MatchValue(
            string queryField, string filter);
    }
}
