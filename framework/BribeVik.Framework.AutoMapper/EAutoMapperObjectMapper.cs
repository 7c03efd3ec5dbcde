using AutoMapper;
using BribeVik.Framework.ObjectMapping;

namespace BribeVik.Framework.AutoMapper;

/// <summary>
/// IObjectMapper that maps with an AutoMapper mapper.
/// </summary>
public sealed class EAutoMapperObjectMapper : IObjectMapper
{
    private readonly IMapper _mapper;

    public EAutoMapperObjectMapper(IMapper mapper)
    {
        _mapper = mapper;
    }

    public TDestination Map<TDestination>(object source)
    {
        return _mapper.Map<TDestination>(source);
    }
}
