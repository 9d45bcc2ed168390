namespace Autodesk.Navisworks.Api.Interop.ComApi
{
} // namespace Autodesk.Navisworks.Api.Interop.ComApi
