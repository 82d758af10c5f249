// Stand-in for the maker's package RalraTra.Common (RalraTra.Common.Mapper), which no registry
// serves: the mapper contract that a caller implements for its entities and models.
namespace RalraTra.Common.Mapper;

public interface IProjectionMapper<TId, TEntity, TModel>
{
    TModel ToModel(TEntity entity);
    TEntity ToEntity(TModel model);
}
