namespace VConfig.Data.RectangleF
{
} // namespace VConfig.Data.RectangleF
