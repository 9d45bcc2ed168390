namespace VConfig.ModelUtil
{
} // namespace VConfig.ModelUtil
