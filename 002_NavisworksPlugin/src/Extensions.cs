namespace NavisworksPlugin.Extensions
{
}

namespace Calbedex.Shared.Extensions
{
}
