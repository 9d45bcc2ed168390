namespace VConfig.Gui
{
} // namespace VConfig.Gui
