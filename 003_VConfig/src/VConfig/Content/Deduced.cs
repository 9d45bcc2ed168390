namespace VConfig.Content
{
} // namespace VConfig.Content
