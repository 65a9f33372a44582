/*
 * Base for services that need configuration; it stores the injected IConfiguration for derived
 * classes.
 */
using Microsoft.Extensions.Configuration;

namespace TalteRex.Abstractions.Services;
public class BaseService
{
    protected readonly IConfiguration _configuration;
    public BaseService(IConfiguration configuration)
    {
        _configuration = configuration;
    }
}
