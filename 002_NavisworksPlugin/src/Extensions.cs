namespace NavisworksPlugin.Extensions
{
}
