// Stand-in for the AutoMapper.Extensions.ExpressionMapping package (not served here), with the one
// member the agent's Startup calls. The package teaches a mapper configuration to translate
// expressions (MapExpression, UseAsDataSource); nothing in this program maps an expression, so the
// configuration is handed back as it is.
namespace AutoMapper.Extensions.ExpressionMapping
{
    public static class MapperExpressionExtensions
    {
        public static IMapperConfigurationExpression AddExpressionMapping(this IMapperConfigurationExpression config) => config;
    }
}
