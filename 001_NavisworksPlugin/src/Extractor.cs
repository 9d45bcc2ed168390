/*
 * Exports a loaded Navisworks model's geometry and properties to files. Collect walks the model
 * tree depth first, sorts visible geometry into material buckets keyed by colour and transparency,
 * and records one Element per GUID-bearing item. WriteModel then turns the buckets into a zipped
 * DC3 scene plus two bounding-box strings, while WritePointCloud writes point geometry to an XYZ
 * text file instead. Mesh processing runs as jobs on a thread-pool helper, so WriteMeshes waits
 * for them before anything is written. WriteProperties serialises the collected elements with
 * their category and unit ids to properties.xml, and WriteRooms separately searches for room items
 * and writes their floor outlines and properties to rooms.xml.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;


using SlimDX;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

using TPH = VConfigData.Util.ThreadPoolHelper;

namespace NavisworksPlugin
{
    /// <summary>
    /// Holds state that accumulates across calls: the material buckets, the element, category and
    /// unit tables, and the counters. None of these is cleared, so each export normally uses a new
    /// instance.
    /// </summary>
    class Extractor
    {
        /// <summary>
        /// Unit tags attached to numeric properties. properties.xml writes only the names through
        /// ToString; the ids written beside them come from dutUnits, not from these integer values.
        /// </summary>
        public enum DisplayUnit
        {
            None = 0,
            DUT_METERS = 1,
            DUT_CENTIMETERS = 2,
            DUT_MILLIMETERS = 3,
            DUT_DECIMAL_FEET = 4,
            DUT_DECIMAL_INCHES = 5,
            DUT_SQUARE_FEET = 6,
            DUT_SQUARE_METERS = 7,
            DUT_CUBIC_FEET = 8,
            DUT_CUBIC_METERS = 9,
            DUT_PERCENTAGE = 10,
            DUT_SQUARE_INCHES = 11,
            DUT_SQUARE_CENTIMETERS = 12,
            DUT_SQUARE_MILLIMETERS = 13,
            DUT_CUBIC_INCHES = 14,
            DUT_CUBIC_CENTIMETERS = 15,
            DUT_CUBIC_MILLIMETERS = 16

        };

        /// <summary>
        /// Selects what Collect keeps. DC3 keeps non-point, non-line geometry for a mesh scene, and
        /// XYZ keeps only point geometry for a point cloud.
        /// </summary>
        public enum Format
        {
            DC3,
            XYZ
        }

        /// <summary>
        /// Material buckets keyed by an eight-digit hex string built from the diffuse RGB and the
        /// opacity. Every item that shares a colour and transparency lands in the same bucket,
        /// whatever its shape.
        /// </summary>
        Dictionary<string, Converter.MaterialMeshes> CollectedMeshes = new Dictionary<string, Converter.MaterialMeshes>();

        /// <summary>
        /// Maps each category name to an id given in order of first appearance, starting at 0.
        /// WriteElements writes this table as the "category" enum, and each element's "cat"
        /// attribute refers to it.
        /// </summary>
        Dictionary<string, int> categories = new Dictionary<string, int>();
        /// <summary>
        /// Maps each display unit met while reading properties, None included, to an id given in
        /// order of first appearance. WriteElements writes these ids as the "displayunittype" enum
        /// and as the "dut" attribute of each property.
        /// </summary>
        Dictionary<DisplayUnit, int> dutUnits = new Dictionary<DisplayUnit, int>();



        /// <summary>
        /// Runs the ProcessMesh jobs queued by Collect in DC3 mode and the ProcessMeshes jobs
        /// queued by WriteMeshes. WriteMeshes polls WaitAll so that every job has finished before
        /// the next stage begins.
        /// </summary>
        VConfigData.Util.ThreadPoolHelper tph = new VConfigData.Util.ThreadPoolHelper(false);
        /// <summary>
        /// Starts unsignalled. WriteElements resets it on entry and sets it after saving, which
        /// releases WriteProperties, blocked in WaitOne.
        /// </summary>
        ManualResetEvent elementWriterMRE = new ManualResetEvent(false);

        /// <summary>
        /// Result counters for the caller: triangles is summed in WriteToDC3, elementCount is set
        /// by WriteModel, vertexCountPC by WriteToXYZ and roomCount by WriteRooms.
        /// </summary>
        public int triangles;
        public int elementCount;
        public int vertexCountPC;
        public int roomCount;

        /// <summary>
        /// Progress bookkeeping. endCount is the expected total, geometryCount counts geometry
        /// items in DC3 mode and fragmentCount counts fragments in XYZ mode.
        /// </summary>
        int endCount, geometryCount, fragmentCount;

        /// <summary>
        /// Becomes true once any collected fragment reports nonzero vertex properties and never
        /// goes back to false. When set, WriteToXYZ adds RGB columns to every point line.
        /// </summary>
        bool hasColor = false;

        /// <summary>
        /// Must be set before WriteModel or WritePointCloud, because it decides which geometry
        /// Collect keeps, how progress is measured and whether mesh jobs are queued.
        /// </summary>
        public Format exportFormat = Extractor.Format.DC3;

        /// <summary>
        /// One exported object in properties.xml. Its GUID is the key in ElementsDict, and
        /// Properties holds only entries whose value is not null.
        /// </summary>
        public class Element
        {
            public string Category = "";
            /// <summary>
            /// Written as the "guid" attribute in place of the GUID when the GUID is empty.
            /// </summary>
            public int InstanceHashCode;
            public string Name;
            /// <summary>
            /// 1-based id assigned by AddElementToDictionary from the insertion order in
            /// ElementsDict.
            /// </summary>
            public int elementId;
            public System.Guid GUID;
            public List<Property> Properties = new List<Property>();
        }

        /// <summary>
        /// A single key/value pair read from the model. Value holds the text form of the data; Type
        /// and Unit are written as numeric ids beside it.
        /// </summary>
        public struct Property
        {
            public DataType Type;
            public DisplayUnit Unit;
            public string Key;
            public string Value;

            public enum DataType
            {
                None = 0,
                Integer = 1,
                Double = 2,
                String = 3,
                Boolean = 4
            }
        }

        /// <summary>
        /// Collected elements keyed by GUID, in insertion order. An element's position here gives
        /// its elementId, and WriteElements gives "mid" from the same enumeration order.
        /// </summary>
        public Dictionary<Guid, Element> ElementsDict = new Dictionary<Guid, Element>();

        /// <summary>
        /// Counts the non-hidden items that have a Geometry category in mi's subtree, mi included.
        /// It gives the DC3 progress total and the amount skipped for hidden subtrees.
        /// </summary>
        private int ElementCount(ModelItem mi)
        {
            Search search = new Search();

            //Shared Conditions
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).
                 EqualValue(VariantData.FromBoolean(false)));

            //Get Geometry data
            search.SearchConditions.Add(SearchCondition.HasCategoryByName(PropertyCategoryNames.Geometry));

            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            itemCollection.Add(mi);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Selection and Descendants
            search.Locations = SearchLocations.DescendantsAndSelf;



            //Find List of Matching Model Items
            int count = search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false).Count;
            return count;
        }

        /// <summary>
        /// Point-cloud counterpart of ElementCount: uses the same search, but sums the fragment
        /// counts of matching items whose geometry is made of points, so XYZ progress can be
        /// measured in fragments.
        /// </summary>
        private int FragmentCount(ModelItem mi)
        {
            Search search = new Search();

            //Shared Conditions
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).
                EqualValue(VariantData.FromBoolean(false)));

            //Get Geometry data
            search.SearchConditions.Add(SearchCondition.HasCategoryByName(PropertyCategoryNames.Geometry));

            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            itemCollection.Add(mi);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Selection and Descendants
            search.Locations = SearchLocations.DescendantsAndSelf;

            //Find List of Matching Model Items
            ModelItemCollection delta = search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);

            int tot = 0;
            foreach (ModelItem mItem in delta)
            {
                if (mItem.HasGeometry)
                {
                    // Only pure point geometry counts here. Items mixing points with other
                    // primitives contribute nothing.
                    if (mItem.Geometry.PrimitiveTypes == PrimitiveTypes.Points)
                        tot += mItem.Geometry.FragmentCount;
                }
            }
            return tot;
        }

        /// <summary>
        /// Sums PrimitiveCount over the non-hidden point-geometry items below mi, which counts the
        /// points available for a point-cloud export.
        /// </summary>
        public static long vertexCount(ModelItem mi)
        {
            Search search = new Search();

            //Shared Conditions
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).
                EqualValue(VariantData.FromBoolean(false)));

            //Get Geometry data
            search.SearchConditions.Add(SearchCondition.HasCategoryByName(PropertyCategoryNames.Geometry));

            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            itemCollection.Add(mi);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Selection and Descendants
            search.Locations = SearchLocations.DescendantsAndSelf;

            //Find List of Matching Model Items
            ModelItemCollection delta = search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);

            long tot = 0;
            foreach (ModelItem mItem in delta)
            {
                if (mItem.HasGeometry)
                {
                    if (mItem.Geometry.PrimitiveTypes == PrimitiveTypes.Points)
                        tot += mItem.Geometry.PrimitiveCount;
                }
            }
            return tot;
        }

        /// <summary>
        /// Finds whether any non-hidden item in mi's subtree has its points geometry property set
        /// to true. FindFirst stops at the first match, so this returns without scanning the whole
        /// model.
        /// </summary>
        public static bool HasPointGeometry(ModelItem mi)
        {
            Search search = new Search();

            //Shared Conditions
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).
                EqualValue(VariantData.FromBoolean(false)));

            //Get Geometry data
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Geometry, "LcOpGeometryPropertyHasPoints").
                EqualValue(VariantData.FromBoolean(true)));

            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            itemCollection.Add(mi);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Selection and Descendants
            search.Locations = SearchLocations.DescendantsAndSelf;

            //Find List of Matching Model Items
            ModelItem pt = search.FindFirst(Autodesk.Navisworks.Api.Application.ActiveDocument, false);
            if (pt != null)
                return true;

            return false;
        }

        /// <summary>
        /// True when GetFirstTriangleGeometry finds a match, false when it returns null.
        /// </summary>
        public static bool HasTriangleGeometry(ModelItem mi)
        {
            if (GetFirstTriangleGeometry(mi) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the first non-hidden item in mi's subtree, mi included, whose triangles geometry
        /// property is true, or null if there is none.
        /// </summary>
        public static ModelItem GetFirstTriangleGeometry(ModelItem mi)
        {
            Search search = new Search();

            //Shared Conditions
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).
                EqualValue(VariantData.FromBoolean(false)));

            //Get Geometry data
            search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Geometry, "LcOpGeometryPropertyHasTriangles").
                EqualValue(VariantData.FromBoolean(true)));

            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            itemCollection.Add(mi);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Selection and Descendants
            search.Locations = SearchLocations.DescendantsAndSelf;

            //Find List of Matching Model Items
            return search.FindFirst(Autodesk.Navisworks.Api.Application.ActiveDocument, false);
        }

        /// <summary>
        /// Mesh export pipeline. The order is required: endCount must be set before Collect reports
        /// progress, Collect fills the buckets and ElementsDict, AddMissingProperty fills in one
        /// element if none was found, and WriteMeshes then waits for the mesh jobs and writes the
        /// files.
        /// </summary>
        public void WriteModel(Model m, string filename, out string vertexbv, out string globalbv, Double3 offset, double documentScale, double vertexResolution, FileType type, ref Progress progress)
        {
            // Progress is measured in geometry items for DC3 and in point fragments for XYZ,
            // matching what Collect increments in each mode.
            endCount = exportFormat == Format.DC3 ? ElementCount(m.RootItem) : FragmentCount(m.RootItem);
            // The file type passed in is the fallback. Collect replaces it for a subtree when it
            // meets an item whose display name has a known extension.
            Collect(m.RootItem, documentScale, vertexResolution, type, ref progress);
            // Runs before elementCount is read so that a model with no GUID-bearing items still
            // reports one element.
            AddMissingProperty(m);
            elementCount = ElementsDict.Count;
            WriteMeshes(filename, documentScale, offset, out vertexbv, out globalbv);
        }

        /// <summary>
        /// Point-cloud export pipeline. It skips AddMissingProperty and the bounding-box strings,
        /// and writes only the XYZ file.
        /// </summary>
        public void WritePointCloud(Model m, string filename, double documentScale, FileType type, ref Progress progress)
        {
            endCount = exportFormat == Format.DC3 ? ElementCount(m.RootItem) : FragmentCount(m.RootItem);
            // Uses a vertex resolution of 1.0, so the collector's step becomes 1/documentScale.
            Collect(m.RootItem, documentScale, 1.0, type, ref progress);
            WritePoints(filename, documentScale);
        }


        /// <summary>
        /// Recursive walk that fills CollectedMeshes and ElementsDict. guidElement is passed down
        /// so that geometry under an item with an empty GUID is credited to the nearest ancestor
        /// that has one. Hidden items end the recursion for their subtree.
        /// </summary>
        public void Collect(ModelItem mi, double documentScale, double vertexResolution, FileType type, ref Progress progress, Element guidElement = null)
        {

            // File types:
            // NWD and NWF (not NWC) include a Model root item.
            // All other supported file types do not.
            // 
            // The active design, and NWD and NWF open in the Document
            // Editor, have a visible (not hidden) Model root item.
            // All other files, including NWF linked into the Document Editor,
            // have a hidden Model root item.
            // 
            // Models can be embedded in other models, for example when
            // an NWD is created by merging other models.
            // 
            // Model root items can be suppressed, if their immediate children
            // are Model or Layer items only.
            if (!mi.IsHidden)
            {
                // Only items with a real instance GUID start a new element; descendants keep using
                // it until another GUID-bearing item replaces it.
                if (!mi.InstanceGuid.Equals(Guid.Empty))
                {
                    // Reading the properties also registers the element's category and units in
                    // categories and dutUnits, but the element enters ElementsDict only once
                    // geometry is attached to it.
                    guidElement = GetElementProperties(mi);
                }
                

                // Items carrying a model take their file type from the extension in their display
                // name, for example a child whose name ends in ".dgn". The new type then flows to
                // every descendant through the recursive calls.
                if (mi.HasModel)
                {
                    progress.WorkingFileName = mi.DisplayName;
                    // Utils.GetFileType returns FileType.none for an extension it does not know,
                    // which keeps the inherited type.
                    FileType testType = Utils.GetFileType(Path.GetExtension(mi.DisplayName));
                    if (testType != FileType.none)
                    {
                        type = testType;
                    }
                }

                // Write out geometry
                ModelGeometry geometry = mi.Geometry;
                // Items without geometry still recurse below, since their children may hold
                // geometry.
                if (geometry != null)
                {
                    geometryCount++;
                    CheckProgressCanceled(ref progress);

                    // Updates the progress bar every 100 geometry items to limit UI calls, while
                    // the cancel check runs on every item.
                    if (geometryCount % 100 == 0)
                    {
                        UpdateProgress(progress);
                    }

                        
                    // Set when the active transform has a negative determinant, meaning the
                    // instance is reflected. It is stored with the instance so that later
                    // processing can tell reflected instances apart.
                    bool isMirrored = false;

                    Converter.MaterialMeshes convMesh = null;

                    // ActiveColor channels are fractions from 0 to 1. The ambient colour is a
                    // fifth of the diffuse colour.
                    Double3 targetDiffuse = new Double3(geometry.ActiveColor.R, geometry.ActiveColor.G, geometry.ActiveColor.B);
                    Double3 targetAmbient = targetDiffuse * 0.2;
                    double targetTransparency = geometry.ActiveTransparency;

                    // Builds the bucket key from colour and opacity as two hex digits per channel.
                    // Example: diffuse (1, 0.5, 0) with transparency 0 gives "ff" + "7f" + "00" +
                    // "ff" = "ff7f00ff", since (int)(0.5*255) is 127.
                    string key = ((int)(targetDiffuse.X * 255)).ToString("x2") + ((int)(targetDiffuse.Y * 255)).ToString("x2") + ((int)(targetDiffuse.Z * 255)).ToString("x2") + ((int)(255 - targetTransparency * 255)).ToString("x2");

                    // Reuses an existing bucket so that all items with the same appearance end up
                    // in one Shape of the DC3 scene.
                    if (CollectedMeshes.ContainsKey(key))
                    {
                        convMesh = CollectedMeshes[key];
                    }
                    else
                    {
                        convMesh = new Converter.MaterialMeshes();
                        convMesh.Name = key;
                        convMesh.UserName = key;
                        convMesh.Transparency = targetTransparency;
                        convMesh.Diffuse = targetDiffuse;
                        convMesh.Ambient = targetAmbient;
                        CollectedMeshes.Add(key, convMesh);
                    }

                    // MeshInstances is keyed by InstanceHashCode. The first time a shape is seen
                    // it is triangulated; later items with the same hash code take the else branch
                    // and add only another transform.
                    if (!convMesh.MeshInstances.ContainsKey(mi.InstanceHashCode))
                    {
                        // geomIsMesh is true exactly for point geometry, so XYZ keeps only points
                        // and DC3 keeps everything else that is not lines.
                        bool geomIsMesh = geometry.PrimitiveTypes == PrimitiveTypes.Points;
                        bool geomIsNotLine = geometry.PrimitiveTypes != PrimitiveTypes.Lines;
                        bool toMuchForXYZ = exportFormat == Format.XYZ && !geomIsMesh;
                        bool toMuchForDC3 = exportFormat == Format.DC3 && geomIsMesh;

                        // Items with zero primitives or with lines are skipped, and no instance is
                        // recorded for them. A later item with the same hash code will be tested
                        // again here instead of taking the else branch.
                        if (convMesh != null && geomIsNotLine && geometry.PrimitiveCount > 0 && !toMuchForXYZ && !toMuchForDC3)
                        {
                            // Convert geometry from InwOaPrimitives to primitive lists
                            MeshCollector mesh = new MeshCollector();
                            mesh.format = exportFormat;
                            mesh.IsSolid = geometry.IsSolid;
                            // step and invStep are the vertex grid spacing in model units.
                            // Example: vertexResolution 0.001 with documentScale 1 gives a step of
                            // 0.001 and an invStep of 1000.
                            mesh.step = vertexResolution / documentScale;
                            mesh.invStep = 1.0D / (vertexResolution / documentScale);
                            mesh.documentScale = documentScale;

                            // Get the primitives triangulated
                            foreach (InwOaFragment3 cachedItem in ComApiBridge.ToInwOaPath(mi).Fragments())
                            {
                                // In XYZ mode progress is counted per fragment, because a single
                                // point-cloud item can hold a very large number of fragments.
                                fragmentCount++;
                                if (exportFormat == Format.XYZ)
                                {
                                    if (fragmentCount % 100 == 0)
                                    {
                                        CheckProgressCanceled(ref progress);
                                        UpdateProgress(progress);
                                    }
                                }

                                // A fragment's path is the chain of indices from the root.
                                // Comparing it with the item's own path keeps only fragments that
                                // belong to this exact occurrence of the geometry.
                                Array p1 = (System.Array)cachedItem.path.ArrayData;
                                Array p2 = (System.Array)(ComApiBridge.ToInwOaPath(mi).ArrayData);
                                bool samepath = true;
                                // Paths of different lengths or bounds differ, so the element
                                // comparison below runs only when the shapes match.
                                if (p1.GetLength(0) != p2.GetLength(0) || p1.GetLowerBound(0) != p2.GetLowerBound(0) || p1.GetUpperBound(0) != p2.GetUpperBound(0))
                                {
                                    samepath = false;
                                }
                                else
                                {
                                    for (int i = p1.GetLowerBound(0); i <= p1.GetLength(0); i++)
                                    {
                                        int p1v = (System.Int32)(p1.GetValue(i));
                                        int p2v = (System.Int32)(p2.GetValue(i));
                                        if (p1v != p2v)
                                        {
                                            samepath = false;
                                            break;
                                        }
                                    }
                                }

                                // Fragments whose path differs from the item's path are not
                                // triangulated here.
                                if (samepath)
                                {
                                    try
                                    {
                                        // Once hasColor is true it stays true; otherwise it
                                        // records whether this fragment carries any vertex
                                        // properties.
                                        hasColor = hasColor ? hasColor : (int)cachedItem.VertexProps != 0;
                                        // Each fragment may have its own local-to-world matrix, so
                                        // the transform is set on the collector before its
                                        // primitives are generated into it.
                                        mesh.SetTransform(cachedItem.GetLocalToWorldMatrix());
                                        // GenerateSimplePrimitives calls back into the collector
                                        // with the fragment's primitives, including normals. A
                                        // failure is logged and that fragment is skipped, so the
                                        // export goes on.
                                        cachedItem.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, mesh);
                                    }
                                    catch (Exception e)
                                    {
                                        TxtDump.WriteLine("Error generating simple primitives: " + e.Message);
                                    }
                                }
                                // XYZ collectors are split once they exceed 50,000,000 vertices,
                                // so no single collector grows without bound.
                                if (exportFormat == Format.XYZ)
                                {
                                    //With very many point cloud points, move them to a separate instance and start a new collector.
                                    if (mesh.vertices.Count > 50000000)
                                    {
                                        // The chunk key starts at the current vertex count and is
                                        // increased until it clashes neither with an existing key
                                        // nor with this item's hash code, which is added after the
                                        // loop. Example: 50,000,001 vertices gives key 50000001,
                                        // or 50000002 if that key is taken.
                                        int chunkKey = mesh.vertices.Count;
                                        while (convMesh.MeshInstances.ContainsKey(chunkKey) || chunkKey == mi.InstanceHashCode) chunkKey++;
                                        // Only the mesh is stored for a chunk, without instance
                                        // data. WriteToXYZ reads the vertices of every
                                        // MeshInstances entry, so the chunk is still written out.
                                        convMesh.MeshInstances.Add(chunkKey, new MeshInstances(mesh));
                                        // The new collector needs the same settings as the first
                                        // one, because it goes on receiving the remaining
                                        // fragments.
                                        mesh = new MeshCollector();
                                        mesh.format = exportFormat;
                                        mesh.IsSolid = geometry.IsSolid;
                                        mesh.step = vertexResolution / documentScale;
                                        mesh.invStep = 1.0D / (vertexResolution / documentScale);
                                        mesh.documentScale = documentScale;
                                    }
                                }
                            }

                            // The active transform is converted to a 4x4 matrix and given to the
                            // collector, and the same matrix is stored as the instance's
                            // transform.
                            Transform3D activeTransform = mi.Geometry.ActiveTransform;
                            var activeDouble4x4 = GetAsDouble4x4(activeTransform);
                            mesh.SetActiveTransform(activeDouble4x4);

                            // A negative determinant of the 3x3 linear part means the transform
                            // includes a reflection.
                            if (activeTransform.Linear.Determinant() < 0)
                            {
                                isMirrored = true;
                            }

                            // Adds the current element to ElementsDict if it is new and returns
                            // its 1-based id; with no GUID-bearing ancestor the id is 1.
                            var eId = AddElementToDictionary(guidElement);
                            // The collector is stored under the item's hash code first, so later
                            // items with the same code reuse it.
                            convMesh.MeshInstances.Add(mi.InstanceHashCode, new MeshInstances(mesh));
                            
                            // Each instance pairs a transform with a mirrored flag and the element
                            // id, so shared geometry is stored once but exported under several
                            // elements.
                            convMesh.MeshInstances[mi.InstanceHashCode].instances.Add(new InstanceData(activeDouble4x4, isMirrored, eId));
                            // For DGN sources the collector is also asked to check orientation and
                            // volume. The flag is set on the stored collector object before its
                            // processing job is queued.
                            if (type.Equals(FileType.dgn))
                            {
                                mesh.checkOrientationAndVolume = true;
                            }


                            // DC3 meshes are processed in the background while the tree walk goes
                            // on; WriteMeshes waits for these jobs with tph.WaitAll. XYZ
                            // collectors are read raw by WriteToXYZ.
                            if (exportFormat == Format.DC3)
                            {
                                tph.PushJob((state) => mesh.ProcessMesh());
                            }
                        }
                    }//End instance hashcode

                    //We already added the mesh earlier, so we just need to add instance transformation
                    else
                    {
                        // A repeated shape adds only an instance: a transform, a mirrored flag and
                        // the element id, with no new triangulation.
                        var eId = AddElementToDictionary(guidElement);
                        Transform3D activeTransform = mi.Geometry.ActiveTransform;
                        var activeDouble4x4 = GetAsDouble4x4(activeTransform);
                        if (activeTransform.Linear.Determinant() < 0)
                        {
                            isMirrored = true;
                        }
                        convMesh.MeshInstances[mi.InstanceHashCode].instances.Add(new InstanceData(activeDouble4x4, isMirrored, eId));
                    }


                } //End mi geometry
            } //End if get mi is not hidden
            else
            {
                // A hidden item skips its whole subtree, but still gives the user a chance to
                // cancel.
                CheckProgressCanceled(ref progress);

                // The visible geometry below the hidden item is added to the progress count, so
                // the bar still reaches its expected total even though that part is never
                // collected.
                if (mi.Children.Count() > 0)
                {
                    if (exportFormat == Format.DC3)
                        geometryCount += ElementCount(mi);

                    if (exportFormat == Format.XYZ)
                        fragmentCount += FragmentCount(mi);

                    UpdateProgress(progress);
                }
                // Returning here stops the walk, so no descendant of a hidden item is collected.
                return;
            }




            // Children inherit the current element and file type. A Progress object replaced by a
            // cancel prompt flows back through the ref parameter.
            foreach (ModelItem item in mi.Children)
            {
                // We look at each item recursively
                Collect(item, documentScale, vertexResolution, type, ref progress, guidElement);
            }
        }

        /// <summary>
        /// Reports progress scaled into the first 90 percent of the bar. Example: 450 of an
        /// expected 1000 items gives 0.405. Once the count passes endCount, the total grows by 1000
        /// and that call reports nothing.
        /// </summary>
        private void UpdateProgress(Progress progress)
        {
            switch (exportFormat)
            {
                case Format.DC3:
                    if (geometryCount <= endCount)
                    {
                        // Only reported while the count is within the total, so the fraction never
                        // goes above 0.9.
                        progress.Update(((double)geometryCount / endCount) * 0.9);
                    }
                    // The expected total can be too low, for example when geometry is repeated
                    // through instances, so it is raised in steps of 1000 and the bar keeps
                    // moving.
                    if (geometryCount > endCount)
                    {
                        endCount += 1000;
                    }
                    break;
                case Format.XYZ:
                    if (fragmentCount <= endCount)
                    {
                        progress.Update(((double)fragmentCount / endCount) * 0.9);
                    }
                    if (fragmentCount > endCount)
                    {
                        endCount += 1000;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Asks the user after a cancel request. Yes throws ExportCanceled, which ends the whole
        /// Collect recursion. No replaces the cancelled Progress with a new one, and the ref
        /// parameter passes it back to every caller.
        /// </summary>
        private void CheckProgressCanceled(ref Progress progress)
        {
            if (progress.IsCanceled)
            {
                if ((System.Windows.Forms.MessageBox.Show("Do you want to cancel the export?\nAny progress will be lost", "Cancel Export?", System.Windows.Forms.MessageBoxButtons.YesNo)) == System.Windows.Forms.DialogResult.Yes)
                {
                    throw new ExportCanceled();
                }
                else
                {
                    // The cancelled progress object cannot be reused, so it is ended and a new one
                    // is started in its place.
                    Autodesk.Navisworks.Api.Application.EndProgress();
                    progress = Autodesk.Navisworks.Api.Application.BeginProgress("Exporting to Calbedex");
                }
            }

        }

        /// <summary>
        /// Converts Autodesk transform3D to Calbedex Double4x4
        /// </summary>
        private Double4x4 GetAsDouble4x4(Transform3D transform)
        {
            // Builds a matrix whose first three rows hold the 3x3 linear part and whose fourth row
            // holds the translation, the layout for row vectors. The fourth column is 0, 0, 0, 1.
            var transMatrix = Double4x4.Zero;

            transMatrix.M11 = transform.Linear.Get(0, 0);
            transMatrix.M12 = transform.Linear.Get(0, 1);
            transMatrix.M13 = transform.Linear.Get(0, 2);
            transMatrix.M14 = 0;

            transMatrix.M21 = transform.Linear.Get(1, 0);
            transMatrix.M22 = transform.Linear.Get(1, 1);
            transMatrix.M23 = transform.Linear.Get(1, 2);
            transMatrix.M24 = 0;

            transMatrix.M31 = transform.Linear.Get(2, 0);
            transMatrix.M32 = transform.Linear.Get(2, 1);
            transMatrix.M33 = transform.Linear.Get(2, 2);
            transMatrix.M34 = 0;

            // The translation goes into the fourth row, so a point (x, y, z, 1) multiplied on the
            // left picks it up.
            transMatrix.M41 = transform.Translation.X;
            transMatrix.M42 = transform.Translation.Y;
            transMatrix.M43 = transform.Translation.Z;
            transMatrix.M44 = 1;

            return transMatrix;
        }

        /// <summary>
        /// If there is no property at all, just get the name of the container
        /// </summary>
        private void AddMissingProperty(Model model)
        {
            // Runs only when Collect recorded no element at all, so the export always has at least
            // one entry in properties.xml.
            if (ElementsDict.Count == 0)
            {
                using (var md5Hash = MD5.Create())
                {
                    // MD5 yields exactly 16 bytes, the length the Guid constructor requires, so
                    // the same file name always gives the same GUID.
                    byte[] hash = md5Hash.ComputeHash(Encoding.Default.GetBytes(Path.GetFileName(model.FileName)));

                    // The Guid constructor reads the first three groups of bytes in little-endian
                    // order, so the text form of this GUID does not match the hex order of the
                    // hash.
                    var guid = new Guid(hash);

                    var element = new Element();
                    element.GUID = guid;
                    element.Name = Path.GetFileName(model.FileName);



                    if (String.IsNullOrEmpty(element.Category))
                    {
                        element.Category = model.RootItem.ClassDisplayName;
                    }

                    if (!categories.ContainsKey(element.Category))
                    {
                        categories[element.Category] = categories.Count;
                    }

                    ElementsDict.Add(guid, element);
                }
            }
        }

        /// <summary>
        /// Returns the 1-based id of guidElement, adding it to ElementsDict on first sight.
        /// Example: the first new element gets id 1 and the second gets id 2. A GUID already
        /// present returns its stored id, and a null element returns 1.
        /// </summary>
        private int  AddElementToDictionary(Element guidElement)
        {
            int eId = 1;
            if (guidElement != null)
            {
                // When a GUID appears again, the stored element is kept and the new copy with its
                // properties is dropped.
                if (ElementsDict.ContainsKey(guidElement.GUID))
                {
                    eId = ElementsDict[guidElement.GUID].elementId;
                }
                else
                {
                    // The id equals the element's position after insertion, which matches the
                    // "mid" that WriteElements writes for it.
                    guidElement.elementId = ElementsDict.Count + 1;
                    ElementsDict.Add(guidElement.GUID, guidElement);
                    eId = ElementsDict.Count;
                }
                
            }
            return eId;
        }


        /// <summary>
        /// Builds an Element from the item's property categories. Only the listed categories are
        /// read; Boolean, string, integer, double and date values are converted to text, and values
        /// that stay null are dropped. It also fills the categories and dutUnits tables.
        /// </summary>
        Element GetElementProperties(ModelItem mi)
        {
            var element = new Element();
            element.InstanceHashCode = mi.InstanceHashCode;
            element.GUID = mi.InstanceGuid;
            element.Name = mi.DisplayName;

            foreach (PropertyCategory pCategory in mi.PropertyCategories)
            {
                // Categories are matched on internal names, so a change in display language does
                // not change which properties are exported.
                if (pCategory.Name == "LcOaNode" || pCategory.Name == "LcRevitData_Element" ||
                    pCategory.Name == "LcOaPropOverrideCat" || pCategory.Name.StartsWith("lcldrevit_parameter") ||
                    pCategory.Name == "LcRevitData_Type" || pCategory.Name == "LcIFCProperty" ||
                    pCategory.Name == "AecDbPropertySet" || pCategory.Name == "LcAcDbxAutoCadProperty" ||
                    pCategory.Name == "ShipConstructor")
                {
                    var typPrefix = "";
                    // Keys from the Revit type category are prefixed with the category's display
                    // name, for example "Type: Width", so they do not clash with instance
                    // parameters of the same name.
                    if (pCategory.Name == "LcRevitData_Type")
                    {
                        typPrefix = pCategory.DisplayName + ": ";
                    }
                    foreach (DataProperty dProperty in pCategory.Properties)
                    {
                        try
                        {
                            // From the type category only lcldrevit_parameter properties are kept,
                            // and two specific ones are left out as well.
                            if (pCategory.Name == "LcRevitData_Type")
                            {
                                if (!dProperty.Name.StartsWith("lcldrevit_parameter") ||
                                    dProperty.Name == "lcldrevit_parameter_-1002001" ||
                                    dProperty.Name == "lcldrevit_parameter_-1002002")
                                {
                                    continue;
                                }
                            }


                            var property = new Property();
                            property.Key = typPrefix + dProperty.DisplayName;
                            property.Value = null;
                            property.Type = Property.DataType.None;


                            switch (dProperty.Value.DataType)
                            {
                                case VariantDataType.Boolean:
                                    // The hidden and required flags are left with a null value, so
                                    // the check at the end of the loop drops them.
                                    if (dProperty.Name == "LcOaNodeHidden" || dProperty.Name == "LcOaNodeRequired")
                                    {

                                    }
                                    else
                                    {
                                        property.Type = Property.DataType.Boolean;
                                        property.Value = "" + dProperty.Value.ToBoolean();
                                    }
                                    break;

                                case VariantDataType.DisplayString:
                                    // Class name, GUID and user name strings are left null here
                                    // and so are not exported as properties.
                                    if (dProperty.Name == "LcOaSceneBaseClassUserName" || dProperty.Name == "LcOaNodeGuid" || dProperty.Name == "LcOaSceneBaseUserName")
                                    {

                                    }
                                    else
                                    {
                                        property.Type = Property.DataType.String;
                                        property.Value = "" + dProperty.Value.ToDisplayString();
                                    }
                                    break;

                                case VariantDataType.IdentifierString:
                                    property.Type = Property.DataType.String;
                                    property.Value = "" + dProperty.Value.ToIdentifierString();
                                    break;

                                case VariantDataType.Int32:
                                    property.Type = Property.DataType.Integer;
                                    property.Value = "" + dProperty.Value.ToInt32();
                                    break;

                                case VariantDataType.Double:
                                    property.Type = Property.DataType.Double;
                                    // Doubles are rounded to three decimals. The text form uses
                                    // the current culture's decimal separator, since no culture is
                                    // given.
                                    property.Value = "" + Math.Round(dProperty.Value.ToAnyDouble(), 3);
                                    break;

                                case VariantDataType.DoubleAngle:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + Math.Round(dProperty.Value.ToAnyDouble(), 3);
                                    // Unit tags come from the document's display units. GetUnit
                                    // has no case for angles, so DoubleAngle properties always get
                                    // DisplayUnit.None.
                                    property.Unit = GetUnit(dProperty.Value.DataType, Autodesk.Navisworks.Api.Application.ActiveDocument.Units);
                                    break;

                                case VariantDataType.DoubleArea:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + Math.Round(dProperty.Value.ToAnyDouble(), 3);
                                    property.Unit = GetUnit(dProperty.Value.DataType, Autodesk.Navisworks.Api.Application.ActiveDocument.Units);
                                    break;

                                case VariantDataType.DoubleLength:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + Math.Round(dProperty.Value.ToAnyDouble(), 3);
                                    property.Unit = GetUnit(dProperty.Value.DataType, Autodesk.Navisworks.Api.Application.ActiveDocument.Units);
                                    break;

                                case VariantDataType.DoubleVolume:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + Math.Round(dProperty.Value.ToAnyDouble(), 3);
                                    property.Unit = GetUnit(dProperty.Value.DataType, Autodesk.Navisworks.Api.Application.ActiveDocument.Units);
                                    break;

                                case VariantDataType.DateTime:
                                    property.Type = Property.DataType.String;
                                    property.Value = "" + dProperty.Value.ToDateTime();
                                    break;

                                case VariantDataType.None:
                                    break;

                                case VariantDataType.Point3D:
                                    break;
                                default:
                                    break;
                            }

                            // A property whose key is "Category" sets the element's category, and
                            // the last such property read wins.
                            if (property.Key == "Category") {
                                element.Category = property.Value;
                            }

                            // Every property registers its unit here, even one whose value turns
                            // out to be null, so None usually gets an id too.
                            if (!dutUnits.ContainsKey(property.Unit))
                            {
                                dutUnits[property.Unit] = dutUnits.Count;
                            }


                            // A null value means the type was skipped or filtered out above, so
                            // the property is not stored.
                            if (property.Value != null) {

                                element.Properties.Add(property);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Without a "Category" property the item's class display name serves as the category.
            if (String.IsNullOrEmpty(element.Category))
            {
                element.Category = mi.ClassDisplayName;
            }

            // New categories get the next id in order of first appearance, counting from 0.
            if (!categories.ContainsKey(element.Category))
            {
                categories[element.Category] = categories.Count;
            }



           return element;
        }



        /// <summary>
        /// Finds room items for the given file type under the model root, the root included. For
        /// any type other than DGN or IFC no search condition is added.
        /// </summary>
        private ModelItemCollection GetRooms(Model m, FileType type)
        {
            Search search = new Search();

            // IFC Spaces and Navisworks rooms
            switch (type)
            {
                // DGN rooms are items whose Item/Type display value is "Rooms".
                case FileType.dgn:
                    search.SearchConditions.Add(SearchCondition.HasPropertyByDisplayName("Item", "Type").EqualValue(VariantData.FromDisplayString("Rooms")));
                    break;
                // IFC rooms match either form: an Item/Type of IFCSPACE, or an Element/IfcExportAs
                // of IfcSpaceType.INTERNAL.
                case FileType.ifc:
                    List<SearchCondition> term1 = new List<SearchCondition>();

                    List<SearchCondition> term2 = new List<SearchCondition>();

                    SearchCondition ifc2x3 = SearchCondition.HasPropertyByDisplayName("Item", "Type").
                        EqualValue(VariantData.FromDisplayString("IFCSPACE"));

                    SearchCondition ifc4 = SearchCondition.
                        HasPropertyByDisplayName("Element", "IfcExportAs").
                        EqualValue(VariantData.FromDisplayString("IfcSpaceType.INTERNAL"));

                    term1.Add(ifc2x3);
                    term2.Add(ifc4);

                    // Each condition sits in its own group, so an item matching either one is
                    // returned.
                    search.SearchConditions.AddGroup(term1);
                    search.SearchConditions.AddGroup(term2);

                    break;
            }

            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            // The search is limited to this model's subtree, although it runs against the whole
            // active document.
            itemCollection.Add(m.RootItem);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Selection and Descendants
            search.Locations = SearchLocations.DescendantsAndSelf;

            return search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);
        }

        /// <summary>
        /// Finds non-hidden descendants of the model root that carry a GUID or a layer property,
        /// depending on selectBehavior, and then drops any whose ancestors include a hidden item.
        /// </summary>
        private ModelItemCollection GetElements(Model m, SelectionBehavior selectBehavior)
        {
            Search search = new Search();

            //Shared Conditions
            SearchCondition sc = SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).
                EqualValue(VariantData.FromBoolean(false));

            search.SearchConditions.Add(sc);



            // Behaviours other than Guid and Layers add no extra condition, so every non-hidden
            // descendant matches.
            switch (selectBehavior)
            {
                case SelectionBehavior.Guid:
                    search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemGuid));
                    break;
                case SelectionBehavior.Layers:
                    search.SearchConditions.Add(SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemLayer));
                    break;
            }







            //Create Selection of Models
            ModelItemCollection itemCollection = new ModelItemCollection();
            itemCollection.Add(m.RootItem);

            //Search In Selection
            search.Selection.CopyFrom(itemCollection);

            //Search Descendants
            search.Locations = SearchLocations.Descendants;

            ModelItemCollection items = search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);



            // Are any of the ancestors hidden?

            for (int i = items.Count - 1; i > -1; i--)
            {
                // The items are walked from the end so that removing one does not shift the
                // indices still to be visited.
                foreach (ModelItem mi in items[i].Ancestors)
                {
                    if (mi.IsHidden)
                    {
                        // One hidden ancestor is enough to drop the item, so the inner loop stops
                        // at the first.
                        items.Remove(items[i]);
                        break;
                    }
                }
            }

            return items;
        }



        /// <summary>
        /// Derives a fixed GUID from another one: the MD5 of the input's text form is written as 32
        /// lowercase hex digits and split 8-4-4-4-12. Unlike new Guid(bytes), this keeps the hash's
        /// byte order in the GUID's text form.
        /// </summary>
        private Guid ComputeGuid(Guid input)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();

            // Hashes the text form, lowercase with hyphens as Guid.ToString gives it, rather than
            // the raw 16 bytes.
            byte[] hashedBytes = System.Text.Encoding.UTF8.
                GetBytes(input.ToString());



            hashedBytes = md5Hasher.ComputeHash(hashedBytes);

            var sb = new StringBuilder();
            foreach (byte t in hashedBytes)
            {
                sb.Append(t.ToString("x2").ToLower());
            }

            var outputString = sb.ToString();

            StringBuilder sb2 = new StringBuilder();
            // Example: a hash beginning "0123456789abcdef..." becomes "01234567-89ab-cdef-...".
            sb2.Append(outputString.Substring(0, 8));
            sb2.Append("-");
            sb2.Append(outputString.Substring(8, 4));
            sb2.Append("-");
            sb2.Append(outputString.Substring(12, 4));
            sb2.Append("-");
            sb2.Append(outputString.Substring(16, 4));
            sb2.Append("-");
            sb2.Append(outputString.Substring(20, 12));

            return new Guid(sb2.ToString());
        }

        /// <summary>
        /// Returns the index of v in list, appending it and recording it in dict the first time it
        /// is seen, so equal vertices share one index.
        /// </summary>
        private int GetIndex(Dictionary<Double3, int> dict, List<Double3> list, Double3 v)
        {
            int index;

            if (!dict.TryGetValue(v, out index))
            {
                index = list.Count;
                list.Add(v);
                dict.Add(v, index);
            }

            return index;
        }

        /// <summary>
        /// Writes rooms.xml in filepath, with one Room element per matching item that has geometry.
        /// Each Room holds its floor triangles in plan coordinates, its elevation range, its area
        /// and the properties of its Element category. Nothing is written when the search finds no
        /// rooms.
        /// </summary>
        public void WriteRooms(Model m, FileType type, string filepath, double scale, Calbedex.Shared.Geometry3D.Double3 offset, double vertexResolution)
        {
            // Rooms come from a separate search, so this method does not depend on Collect having
            // run.
            ModelItemCollection rooms = GetRooms(m, type);

            if (rooms.Count == 0)
                return;

            XDocument xmlDoc = new XDocument();
            XElement root = new XElement("dbe");
            root.SetAttributeValue("Origin", "navisworks");
            xmlDoc.Add(root);

            foreach (ModelItem room in rooms)
            {
                // Room items without geometry add no Room element and are not counted.
                if (room.Geometry == null) continue;

                XElement roomElement = new XElement("Room");
                root.Add(roomElement);

                roomElement.SetAttributeValue("PermanentID", room.InstanceGuid);
                roomElement.SetAttributeValue("Name", room.DisplayName);
                ModelGeometry geometry = room.Geometry;

                double area = 0;
                // Only pure triangle geometry is read; for any other room the area stays 0.
                if (geometry.PrimitiveCount > 0 && geometry.PrimitiveTypes == PrimitiveTypes.Triangles)
                {
                    InwOaPath path = ComApiBridge.ToInwOaPath(room);

                    // Get the primitives triangulated
                    foreach (InwOaFragment3 cachedItem in path.Fragments())
                    {
                        // A Triangles element is written for each fragment, so a room made of
                        // several fragments gets several of them.
                        XElement z1 = new XElement("Triangles");
                        MeshCollector mesh = new MeshCollector();

                        mesh.step = vertexResolution / scale;
                        mesh.invStep = 1.0D / (vertexResolution / scale);
                        mesh.documentScale = scale;
                        mesh.SetTransform(cachedItem.GetLocalToWorldMatrix());

                        cachedItem.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, mesh);

                        // The collector's primitives are gathered into quadMesh. Its positions are
                        // then moved by firstVertexOffset to put them back in world space.
                        mesh.CollectQuadMesh();
                        // Without this translation the positions would be relative to the first
                        // vertex, and the offset subtraction below would place them wrongly.
                        mesh.quadMesh.Transform(Double4x4.CreateTranslation(mesh.firstVertexOffset));

                        List<Double3> vertices = new List<Double3>();
                        List<int> indices = new List<int>();

                        Dictionary<Double3, int> dVertices = new Dictionary<Double3, int>();
                        Dictionary<long, int> iCheck = new Dictionary<long, int>();

                        int dupes = 0;

                        foreach (var t in mesh.quadMesh.Faces)
                        {
                            int x = t.A;
                            int y = t.B;
                            int z = t.C;

                            // Degenerate faces with a repeated index are dropped before the
                            // duplicate check.
                            if (x == y || y == z || x == z)
                                continue;
                            // orients to lowest vertex

                            if (y < x)
                            {
                                // Rotates the triangle so that its lowest index comes first while
                                // keeping its winding. Example: (5, 2, 7) becomes (2, 7, 5), and
                                // (5, 7, 2) takes the branch below and becomes (2, 5, 7).
                                int t2 = x;
                                x = y;
                                y = z;
                                z = t2;
                                if (y < x)
                                {
                                    int t3 = x;
                                    x = y;
                                    y = z;
                                    z = t3;
                                }
                            }
                            else if (z < x)
                            {
                                // Here z is the smallest index, so the cycle (x, y, z) becomes (z,
                                // x, y) and the winding is kept.
                                int t2 = x;
                                x = z;
                                z = y;
                                y = t2;
                            }

                            // add conversions in if anything other than TriangleList
                            for (int i = 0; i < 2; i++)
                            {
                                // Packs the three indices into one long key for the duplicate
                                // check. Example: (2, 5, 7) gives z-x = 5, then (5<<16) XOR 3 =
                                // 327683, then 2 + (327683<<32).
                                long checksum = z - x;
                                checksum = ((checksum >> 16) + ((checksum & 0x0000ffff) << 16)) ^ (y - x);
                                checksum = (x + (checksum << 32));

                                int index;

                                // iCheck keeps the first occurrence of each key, so repeated
                                // triangles are counted in dupes and left out of indices.
                                if (!iCheck.TryGetValue(checksum, out index))
                                {
                                    iCheck.Add(checksum, indices.Count());
                                    indices.Add(x);
                                    indices.Add(y);
                                    indices.Add(z);
                                }
                                else
                                {
                                    dupes++;
                                }


                                // Solid meshes keep only their own winding. Open meshes also add
                                // the reversed triangle, so one of the two faces up in the floor
                                // test below.
                                if (i == 1 || mesh.IsSolid)
                                    break;
                                else
                                {
                                    //Flip front face; closed mesh is reversed
                                    var temp = y;
                                    y = z;
                                    z = temp;
                                }
                            }
                        }

                        var verticesD = new Double3[mesh.quadMesh.VertexCount];
                        var spoints = new List<Double2>();

                        double[] ys = new double[mesh.quadMesh.VertexCount];

                        for (int i = 0; i < mesh.quadMesh.VertexCount; i++)
                        {
                            // Converts a position to the output axes: the vertex and the offset
                            // are both reordered to (Y, Z, X), their difference is scaled, and Z
                            // is negated. Y therefore holds the height used for the elevations.
                            var pt = new Double3(mesh.quadMesh.VertexPositionAt(i).Y, mesh.quadMesh.VertexPositionAt(i).Z, mesh.quadMesh.VertexPositionAt(i).X) - new Double3(offset.Y, offset.Z, offset.X);
                            pt = pt * scale;
                            // Negating Z turns the reordered axes into a left-handed system,
                            // matching GetModelBV's left-handed bounding box.
                            pt.Z = -pt.Z;
                            verticesD[i] = pt;
                            ys[i] = pt.Y;
                        }

                        // The lowest vertex height is the floor level. Only triangles lying
                        // exactly at this height count toward the outline and the area.
                        double lowestY = ys.Min();

                        // Both elevation attributes are set again for each fragment, so with
                        // several fragments the last one's values remain.
                        roomElement.SetAttributeValue("MinElevation", lowestY.ToString("0.000", CultureInfo.InvariantCulture));
                        roomElement.SetAttributeValue("MaxElevation", ys.Max().ToString("0.000", CultureInfo.InvariantCulture));

                        // we only want triangles that are parallel to XZ
                        Double3 normal = new Double3(0, 1, 0);

                        // indices holds whole triangles, three entries each, so i steps by 3.
                        for (int i = 0; i < indices.Count(); i += 3)
                        {
                            int ix0 = indices[i];
                            int ix1 = indices[i + 1];
                            int ix2 = indices[i + 2];

                            Double3 v0 = new Double3(verticesD[ix0].X, verticesD[ix0].Y, verticesD[ix0].Z);
                            Double3 v1 = new Double3(verticesD[ix1].X, verticesD[ix1].Y, verticesD[ix1].Z);
                            Double3 v2 = new Double3(verticesD[ix2].X, verticesD[ix2].Y, verticesD[ix2].Z);

                            // The three heights must be equal to one another and to lowestY
                            // exactly; a triangle even slightly sloped or raised is skipped.
                            if (v0.Y != v1.Y || v0.Y != v2.Y || v1.Y != v2.Y || v0.Y != lowestY)
                                continue;


                            Double3 e1 = v1 - v0;
                            Double3 e2 = v2 - v0;

                            // The unit normal's dot product with the up vector (0, 1, 0) is its Y
                            // part. A value above 0.9 means it points within about 26 degrees of
                            // straight up.
                            Double3 naturalNormal = Double3.Cross(e1, e2);
                            naturalNormal.Normalize();
                            // we only want triangles that are parallel to XZ

                            double dot = Double3.Dot(naturalNormal, normal);

                            // Solid meshes were not given reversed copies, so a floor facing down
                            // is also accepted through the absolute value. Open meshes hold both
                            // windings and accept only the copy facing up.
                            if (mesh.IsSolid)
                            {
                                // two sided, both orientations
                                if (Math.Abs(dot) > 0.9)
                                {
                                    var double2_0 = new Double2(v0.X, v0.Z);
                                    var double2_1 = new Double2(v1.X, v1.Z);
                                    var double2_2 = new Double2(v2.X, v2.Z);
                                    spoints.Add(double2_0);
                                    spoints.Add(double2_1);
                                    spoints.Add(double2_2);
                                }
                            }
                            else
                            {
                                // double sided, normal up
                                if (dot > 0.9)
                                {
                                    var double2_0 = new Double2(v0.X, v0.Z);
                                    var double2_1 = new Double2(v1.X, v1.Z);
                                    var double2_2 = new Double2(v2.X, v2.Z);
                                    spoints.Add(double2_0);
                                    spoints.Add(double2_1);
                                    spoints.Add(double2_2);
                                }
                            }
                        }

                        // Each kept point is written as "x,z" with three decimals in invariant
                        // culture, and the points are separated by spaces. Every three points form
                        // one floor triangle.
                        List<string> coords = new List<string>();

                        for (int i = 0; i < spoints.Count(); i++)
                        {
                            coords.Add(spoints[i].X.ToString("0.000", CultureInfo.InvariantCulture) + "," + spoints[i].Y.ToString("0.000", CultureInfo.InvariantCulture));
                        }

                        z1.SetAttributeValue("Coords",
                                            string.Join(" ",
                                                coords));

                        roomElement.Add(z1);



                        // Area is half the absolute cross product of the edge vectors. Example:
                        // (0,0), (2,0), (0,3) gives edges (2,0) and (0,3), so 2*3 = 6 and the area
                        // is 3.
                        for (int i = 0; i < spoints.Count(); i += 3)
                        {
                            Double2 v0 = spoints[i + 1] - spoints[i];
                            Double2 v1 = spoints[i + 2] - spoints[i];
                            area += Math.Abs((((-v0.Y * v1.X + v0.X * v1.Y))) * 0.5);
                        }
                    }
                }


                // Only the category whose display name is "Element" is exported for a room; all
                // other categories are skipped.
                foreach (PropertyCategory pCategory in room.PropertyCategories)
                {
                    // Matching on the display name means the result depends on the language
                    // Navisworks displays.
                    if (pCategory.DisplayName != "Element") continue;
                    foreach (DataProperty dProperty in pCategory.Properties)
                    {
                        try
                        {
                            var property = new Property();
                            property.Key = dProperty.DisplayName;
                            property.Value = null;
                            property.Type = Property.DataType.None;

                            switch (dProperty.Value.DataType)
                            {
                                case VariantDataType.Boolean:
                                    property.Type = Property.DataType.Boolean;
                                    property.Value = "" + dProperty.Value.ToBoolean();
                                    break;

                                case VariantDataType.DisplayString:
                                    property.Type = Property.DataType.String;
                                    property.Value = "" + dProperty.Value.ToDisplayString();
                                    break;

                                case VariantDataType.IdentifierString:
                                    property.Type = Property.DataType.String;
                                    property.Value = "" + dProperty.Value.ToIdentifierString();
                                    break;

                                case VariantDataType.Int32:
                                    property.Type = Property.DataType.Integer;
                                    property.Value = "" + dProperty.Value.ToInt32();
                                    break;

                                case VariantDataType.Double:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + dProperty.Value.ToDouble();
                                    break;

                                case VariantDataType.DoubleAngle:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + dProperty.Value.ToDoubleAngle();
                                    break;

                                case VariantDataType.DoubleArea:
                                    property.Type = Property.DataType.Double;
                                    // Area values are multiplied by this constant, rounded to
                                    // three decimals and formatted in invariant culture, unlike
                                    // the lengths, which are divided by their constant.
                                    property.Value = "" + (Math.Round(dProperty.Value.ToDoubleArea() * 0.09290304, 3)).ToString("0.000", CultureInfo.InvariantCulture);
                                    break;

                                case VariantDataType.DoubleLength:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + Math.Round(dProperty.Value.ToDoubleLength() / 3.2808, 3).ToString("0.000", CultureInfo.InvariantCulture);
                                    break;

                                case VariantDataType.DoubleVolume:
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + dProperty.Value.ToDoubleVolume().ToString("0.000", CultureInfo.InvariantCulture);
                                    break;

                                case VariantDataType.DateTime:
                                    property.Type = Property.DataType.String;
                                    property.Value = "" + dProperty.Value.ToDateTime();
                                    break;

                                case VariantDataType.NamedConstant:
                                    property.Type = Property.DataType.String;
                                    property.Value = "" + dProperty.Value.ToNamedConstant();
                                    break;

                                case VariantDataType.Point3D:
                                    // Point3D values are written with an empty key, and their text
                                    // comes from the point type's own ToString.
                                    property.Key = "";
                                    property.Type = Property.DataType.Double;
                                    property.Value = "" + dProperty.Value.ToPoint3D();

                                    break;

                                case VariantDataType.None:
                                    break;
                            }

                            // Every property with a value becomes its own Property child element,
                            // holding Name and Value attributes.
                            if (property.Value != null)
                            {

                                XElement prope = new XElement("Property");
                                prope.SetAttributeValue("Name", property.Key);
                                prope.SetAttributeValue("Value", property.Value);
                                roomElement.Add(prope);
                            }

                            // A "Number" property is also copied to the room's Number attribute,
                            // which lets the check below leave it in place.
                            if (property.Key == "Number")
                            {
                                roomElement.SetAttributeValue(property.Key, property.Value);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Area and a blank Number are set only inside the Element category pass, so a
                    // room without that category gets neither attribute.
                    if (roomElement.Attribute("Area") == null)
                    {
                        roomElement.SetAttributeValue("Area", Math.Round(area, 3));
                    }

                    if (roomElement.Attribute("Number") == null)
                    {
                        roomElement.SetAttributeValue("Number", "");
                    }
                }
                // Counts every room that has geometry, whether or not floor triangles were found.
                roomCount++;
            }

            // The file is always named rooms.xml inside filepath, and an earlier file there is
            // replaced.
            var filepath2 = Path.Combine(filepath, "rooms.xml");

            xmlDoc.Save(filepath2);
        }

        /// <summary>
        /// Writes properties.xml on a thread-pool thread while the calling thread blocks until
        /// WriteElements signals elementWriterMRE.
        /// </summary>
        public void WriteProperties(string filepath)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(WriteElements), Path.Combine(filepath, "properties.xml"));
            elementWriterMRE.WaitOne();
        }

        /// <summary>
        /// Writes properties.xml. First come three enum tables, storage types, categories and
        /// display units, that map names to ids. Then comes one "e" node per element in
        /// ElementsDict order, with its properties, 1-based "mid", category id, GUID and name. The
        /// argument is the full file path passed as an object.
        /// </summary>
        public void WriteElements(object ofilename)
        {

            // Resetting first means a set left over from an earlier run cannot release the waiting
            // thread before this file is saved.
            elementWriterMRE.Reset();

            XDocument xmlDoc = new XDocument();
            XElement dbeNode = new XElement("dbe");
            xmlDoc.Add(dbeNode);

            XElement enumsNode = new XElement("enums");
            dbeNode.Add(enumsNode);

            // The three passes write the storagetype, category and displayunittype tables in that
            // order.
            for (int i = 0; i < 3; i++)
            {

                var enumElement = new XElement("enum");
                enumsNode.Add(enumElement);
                // Storage type ids are the integer values of Property.DataType, written by name
                // and id.
                enumElement.SetAttributeValue("name", new[] { "storagetype", "category", "displayunittype" }[i]);

                if (i == 0)
                {
                    foreach (Property.DataType data in Enum.GetValues(typeof(Property.DataType)))
                    {
                        XElement iEnumElement = new XElement("e");
                        enumElement.Add(iEnumElement);

                        iEnumElement.SetAttributeValue("n", data.ToString());
                        iEnumElement.SetAttributeValue("id", (int)data);
                    }
                }
                else if (i == 1)
                {
                    // Category ids come from the categories dictionary. Each element's "cat"
                    // attribute must find its category here, which GetElementProperties and
                    // AddMissingProperty make sure of when an element is created.
                    foreach (KeyValuePair<string, int> data in categories)
                    {
                        XElement iEnumElement = new XElement("e");
                        enumElement.Add(iEnumElement);

                        iEnumElement.SetAttributeValue("n", RemoveInvalidXmlChars(data.Key));
                        iEnumElement.SetAttributeValue("id", data.Value);
                    }


                }
                else
                {
                    // Unit ids are the first-appearance ids from dutUnits, not the integer values
                    // of DisplayUnit.
                    foreach (KeyValuePair<DisplayUnit, int> data in dutUnits)
                    {
                        XElement iEnumElement = new XElement("e");
                        enumElement.Add(iEnumElement);

                        iEnumElement.SetAttributeValue("n", data.Key.ToString());
                        iEnumElement.SetAttributeValue("id", data.Value);
                    }
                }
            }

            XElement elementsNode = new XElement("elements");
            dbeNode.Add(elementsNode);

            // c gives the element's 1-based "mid". It follows the enumeration order of
            // ElementsDict, the same order AddElementToDictionary used to assign elementId.
            var c = 0;
            foreach (var element in ElementsDict)
            {
                var el = element.Value;

                XElement iEnumElement = new XElement("e");
                elementsNode.Add(iEnumElement);

                foreach (var p in el.Properties)
                {
                    // Properties with an empty value are left out, although the element still
                    // appears.
                    if (p.Value != "")
                    {
                        XElement pElement = new XElement("p");
                        iEnumElement.Add(pElement);
                        pElement.SetAttributeValue("n", RemoveInvalidXmlChars(p.Key));
                        pElement.SetAttributeValue("v", RemoveInvalidXmlChars(p.Value));
                        pElement.SetAttributeValue("stype", (int)p.Type);
                        // "dut" is written only for properties with a unit; it is the unit's id
                        // from the displayunittype table.
                        if (p.Unit != DisplayUnit.None)
                        {
                            pElement.SetAttributeValue("dut", dutUnits[p.Unit]);
                        }



                    }
                }

                iEnumElement.SetAttributeValue("mid", c + 1);
                iEnumElement.SetAttributeValue("cat", (categories[el.Category]));

                // Elements without a GUID fall back to their instance hash code, so every element
                // gets some identifier.
                iEnumElement.SetAttributeValue("guid", el.GUID == Guid.Empty ? element.Value.InstanceHashCode.ToString() : el.GUID.ToString());
                iEnumElement.SetAttributeValue("n", RemoveInvalidXmlChars(el.Name));
                c++;
            }


            xmlDoc.Save((string)ofilename, SaveOptions.DisableFormatting);
            // Signalled only after the file has been saved, which releases WriteProperties.
            elementWriterMRE.Set();
        }

        /// <summary>
        /// Drops every character that XmlConvert.IsXmlChar rejects, so keys, values and names can
        /// be written as XML attributes.
        /// </summary>
        string RemoveInvalidXmlChars(string text)
        {
            return new string(text.Where(ch => XmlConvert.IsXmlChar(ch)).ToArray());
        }

        /// <summary>
        /// Writes the DC3 scene: an XML "Scene" with one "Shape" per material bucket, holding its
        /// material and processed geometry. The binary streams are encoded and zipped together with
        /// the XML into filename plus ".dc3".
        /// </summary>
        private void WriteToDC3(string filename)
        {

            using (VConfigData.FileFormats.DC3File.BinWriters bw = new VConfigData.FileFormats.DC3File.BinWriters(false))
            {
                System.IO.MemoryStream xmlMem = new System.IO.MemoryStream();

                // The XML is built in memory with ASCII encoding and handed to ZipStreams after
                // the writer is flushed.
                System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(xmlMem, System.Text.Encoding.ASCII);
                writer.WriteStartDocument();
                writer.WriteStartElement("Scene");
                int trianglecount = 0;
                int pointcount = 0;
                // Buckets are written in the dictionary's enumeration order, one Shape each.
                foreach (var i in CollectedMeshes.Values)
                {
                    // Blocks, checking once a second, until the bucket's ProcessMRE is signalled,
                    // because ItemGeo is read just below.
                    do { }
                    while (!i.ProcessMRE.WaitOne(1000));
                    // trianglecount and pointcount stay local; only triangles, summed from each
                    // bucket's Triangles, is kept on the instance.
                    trianglecount += i.ItemGeo.faces.Length / 4;
                    pointcount += i.ItemGeo.vertices.Length;
                    triangles += i.Triangles;
                    var cMat = new VConfig.Data.ItemMaterial(false, i.UserName);
                    cMat.TransparencyPercent = (float)i.Transparency * 100;
                    // Transparency is a fraction turned into a percentage, and a material counts
                    // as transparent only above 1 percent. Example: 0.005 gives 0.5 percent, so it
                    // stays opaque.
                    cMat.IsTransparent = cMat.TransparencyPercent > 1;











                    // Colour channels go back from fractions to 0–255, the reverse of the
                    // conversion in Collect.
                    cMat.Diffuse = System.Drawing.Color.FromArgb((int)(i.Diffuse.X * 255), (int)(i.Diffuse.Y * 255), (int)(i.Diffuse.Z * 255));
                    cMat.Ambient = System.Drawing.Color.FromArgb((int)(i.Ambient.X * 255), (int)(i.Ambient.Y * 255), (int)(i.Ambient.Z * 255));

                    writer.WriteStartElement("Shape");
                    writer.WriteAttributeString("name", i.UserName);
                    VConfigData.FileFormats.DC3File.WriteMaterial(writer, bw, cMat);
                    VConfigData.FileFormats.DC3File.WriteGeometry(writer, bw, i.ItemGeo);
                    writer.WriteEndElement();
                }
                // The binary streams are encoded into the XML before the Scene element is closed
                // and the document ended.
                VConfigData.FileFormats.DC3File.EncodeStreamsForCompression(writer, bw);
                writer.WriteEndElement();




                writer.WriteEndDocument();
                writer.Flush();
                // The XML stream and the binary streams are zipped into filename plus ".dc3".
                VConfigData.FileFormats.DC3File.ZipStreams(bw, xmlMem, filename + ".dc3");
            }
        }

        /// <summary>
        /// Writes every collected point, chunks included, as one line of "x y z" with up to three
        /// decimals in invariant culture. When hasColor is set, each line also carries three 0–255
        /// colour values. vertexCountPC records the total.
        /// </summary>
        private void WriteToXYZ(string filename, double scale)
        {
            int pointcount = 0;
            // ASCII text, and any existing file is overwritten because append is false.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(filename + ".xyz", false, System.Text.Encoding.ASCII);

            foreach (var mesh in CollectedMeshes.Values)
            {
                foreach (var inst in mesh.MeshInstances.Values)
                {
                    pointcount += inst.Mesh.vertices.Count;
                    for (int i = 0; i < inst.Mesh.vertices.Count; i++)
                    {

                        // Coordinates are multiplied by scale when written. Example: a vertex
                        // (1.23456, 0, 2) with scale 1 is written as "1.235 0 2".
                        var pt = inst.Mesh.vertices[i] * scale;
                        var color = inst.Mesh.pointColors[i];
                        // hasColor applies to the whole file, so every line gets the colour
                        // columns even if only some fragments had vertex colours.
                        if (hasColor)
                        {
                            sw.WriteLine("{0} {1} {2} {3} {4} {5}",
                                pt.X.ToString("0.###", CultureInfo.InvariantCulture),
                                pt.Y.ToString("0.###", CultureInfo.InvariantCulture),
                                pt.Z.ToString("0.###", CultureInfo.InvariantCulture),
                                ((color.X >= 0 && color.X <= 1) ? ((int)(255 * color.X)).ToString(CultureInfo.InvariantCulture) : "0"),
                                ((color.Y >= 0 && color.Y <= 1) ? ((int)(255 * color.Y)).ToString(CultureInfo.InvariantCulture) : "0"),
                                ((color.Z >= 0 && color.Z <= 1) ? ((int)(255 * color.Z)).ToString(CultureInfo.InvariantCulture) : "0")
                                );
                        }
                        else
                        {
                            sw.WriteLine("{0} {1} {2}",
                                pt.X.ToString("0.###", CultureInfo.InvariantCulture),
                                pt.Y.ToString("0.###", CultureInfo.InvariantCulture),
                                pt.Z.ToString("0.###", CultureInfo.InvariantCulture)
                            );
                        }
                    }
                }
                sw.Flush();
            }

            sw.Close();
            // The stored total counts every vertex written, chunks included.
            vertexCountPC = pointcount;
        }

        /// <summary>
        /// A full collection runs first to release memory before the point file, which may be very
        /// large, is written.
        /// </summary>
        private void WritePoints(string filename, double scale)
        {
            // WaitForPendingFinalizers lets pending finalizers run before the file is written.
            GC.Collect();
            GC.WaitForPendingFinalizers();


            WriteToXYZ(filename, scale);
        }

        /// <summary>
        /// Finishes a DC3 export: waits for the ProcessMesh jobs, queues ProcessMeshes per bucket,
        /// writes the DC3 file, and then builds the vertex and global bounding-box strings from the
        /// processed vertices.
        /// </summary>
        private void WriteMeshes(string filename,
                                    double scale,
                                    Calbedex.Shared.Geometry3D.Double3 offset, out string vertexbv, out string globalbv
                                    )
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            WriteMeshObject writeObject = new WriteMeshObject();
            writeObject.scale = scale;
            writeObject.offset = offset;

            // Blocks, checking once a second, until every ProcessMesh job queued during Collect
            // has finished, because ProcessMeshes reads their results.
            do { }
            while (!tph.WaitAll(1000));

            // These jobs are not waited for here. WriteToDC3 instead waits on each bucket's
            // ProcessMRE before reading its geometry.
            foreach (var mesh in CollectedMeshes.Values)
            {
                tph.PushJob((state) => mesh.ProcessMeshes(writeObject));
            }


            // Writing comes before the bounding-box step, because that step reads
            // ItemGeo.vertices, which WriteToDC3 has already waited for.
            WriteToDC3(filename);

            List<Vector3> points = new List<Vector3>();
            HashSet<Int3> map = new HashSet<Int3>();
            foreach (var m in CollectedMeshes.Values)
            {
                // The vertices are snapped to a 1-unit grid, and the shared map keeps one point
                // per grid cell across all buckets, which cuts the work for GetModelBV.
                AddVertexExtents(m.ItemGeo.vertices, points, 1f, map);
            }
            // The offset is scaled to output units before it is combined with the box centre.
            var modelO = new Calbedex.Shared.Geometry3D.Double3(offset.X * scale, offset.Y * scale, offset.Z * scale);

            // A border of 0.5 is added to each dimension of the box.
            GetModelBV(points, modelO, 0.5D, out vertexbv, out globalbv);


        }

        /// <summary>
        /// Finds a box around the vertices that is upright and turned only about Y. The height
        /// range comes straight from the points. The plan rotation is chosen by trying angles and
        /// keeping the one with the smallest X by Z footprint. vertexbv gives the box in vertex
        /// space; globalbv adds the offset and a quarter turn.
        /// </summary>
        private void GetModelBV(List<Vector3> vertices,
                                    Double3 offset,
                                    double border, out string vertexbv, out string globalbv)
        {
            Double3 center = new Double3();
            Double3 size;
            double bestRot = 0;

            // Find min and max height
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            // The height range needs no rotation, so it is found once before the angle search.
            foreach (var v in vertices)
            {
                if (v.Y < minY)
                    minY = v.Y;
                if (v.Y > maxY)
                    maxY = v.Y;
            }
            // Find minimal extents
            double bestX = Double.MaxValue;
            double bestZ = Double.MaxValue;
            // Tries sixteen angles, 0 to 1.5 radians in steps of 0.1. A quarter turn is enough,
            // because a box turned by 90 degrees has the same footprint with X and Z swapped.
            for (float fa = 0; fa < Math.PI / 2; fa += 0.1f)
            {
                Double4x4 t = Double4x4.CreateRotationY(-fa);
                Double2 v2min = new Double2(float.MaxValue, float.MaxValue);
                Double2 v2max = new Double2(float.MinValue, float.MinValue);
                foreach (var v in vertices)
                {
                    var nv = t.TransformCoordinate(new Double3(v.X, v.Y, v.Z));
                    if (nv.X < v2min.X) v2min.X = nv.X;
                    if (nv.Z < v2min.Y) v2min.Y = nv.Z;
                    if (nv.X > v2max.X) v2max.X = nv.X;
                    if (nv.Z > v2max.Y) v2max.Y = nv.Z;
                }
                double newX = v2max.X - v2min.X;
                double newZ = v2max.Y - v2min.Y;
                // Keeps the angle whose rotated footprint has the smallest area; on a tie the
                // earlier angle stays.
                if (newX * newZ < bestX * bestZ)
                {
                    bestX = newX;
                    bestZ = newZ;
                    bestRot = fa;
                    // The footprint's centre is found in rotated space and rotated back by +fa, so
                    // center is in the vertices' own frame.
                    center = Double4x4.CreateRotationY(fa).TransformCoordinate(new Double3((v2min.X + v2max.X) / 2, 0, (v2min.Y + v2max.Y) / 2));
                }
            }

            // The vertical centre is the middle of the height range, since the search above sets
            // only X and Z.
            center.Y = (maxY + minY) / 2;

            // Return left-handed bounding box
            if (bestX >= bestZ)
            {
                // The longer plan side always goes into size.X. When Z is longer, the two sides
                // are swapped and a quarter turn is added to the rotation, so the box stays the
                // same.
                size = new Double3(bestX, maxY - minY, bestZ);
            }
            else
            {
                size = new Double3(bestZ, maxY - minY, bestX);
                bestRot += (float)(Math.PI / 2.0f);
            }

            // The border is added to the full size, so a border of 0.5 makes each dimension 0.5
            // larger.
            size = size + new Double3(border, border, border);

            // With no vertices the size is forced to zero, since the min and max values were never
            // updated.
            if (vertices.Count == 0)
                size = Double3.Zero;

            // The vertex-space box as an XML fragment. The rotation is in radians with up to three
            // decimals.
            vertexbv = "<boundingbox center=\"" + center.ToString("0.0##") + "\" size=\"" + size.ToString("0.0##") + "\" rotation=\"" + bestRot.ToString("0.0##", CultureInfo.InvariantCulture) + "\"/>";

            // For the global box the offset is reordered to (Y, Z, X), added to the centre and
            // turned a quarter about Y, and the rotation gets the same quarter turn.
            center = Double4x4.CreateRotationY(Math.PI / 2.0D).TransformCoordinate(new Double3(offset.Y, offset.Z, offset.X) + center);
            bestRot = (Math.PI / 2.0D) + bestRot;

            globalbv = "<boundingbox center=\"" + center.ToString("0.0##") + "\" size=\"" + size.ToString("0.0##") + "\" rotation=\"" + bestRot.ToString("0.0##", CultureInfo.InvariantCulture) + "\"/>";
        }



        /// <summary>
        /// Maps a length, area or volume property and the document's units to a DisplayUnit, for
        /// example DoubleArea in Meters gives DUT_SQUARE_METERS. Any other data type, or a document
        /// unit outside the five handled, gives None.
        /// </summary>
        public DisplayUnit GetUnit(VariantDataType vdata, Autodesk.Navisworks.Api.Units documentUnit )
        {
            switch (vdata)
            {
                case VariantDataType.DoubleLength:
                    switch (documentUnit)
                    {
                        case Autodesk.Navisworks.Api.Units.Centimeters:
                            return DisplayUnit.DUT_CENTIMETERS;
                        case Autodesk.Navisworks.Api.Units.Feet:
                            return DisplayUnit.DUT_DECIMAL_FEET;
                        case Autodesk.Navisworks.Api.Units.Inches:
                            return DisplayUnit.DUT_DECIMAL_INCHES;
                        case Autodesk.Navisworks.Api.Units.Meters:
                            return DisplayUnit.DUT_METERS;
                        case Autodesk.Navisworks.Api.Units.Millimeters:
                            return DisplayUnit.DUT_MILLIMETERS;
                    }
                    break;
                case VariantDataType.DoubleArea:
                    switch (documentUnit)
                    {
                        case Autodesk.Navisworks.Api.Units.Centimeters:
                            return DisplayUnit.DUT_SQUARE_CENTIMETERS;
                        case Autodesk.Navisworks.Api.Units.Feet:
                            return DisplayUnit.DUT_SQUARE_FEET;
                        case Autodesk.Navisworks.Api.Units.Inches:
                            return DisplayUnit.DUT_SQUARE_INCHES;
                        case Autodesk.Navisworks.Api.Units.Meters:
                            return DisplayUnit.DUT_SQUARE_METERS;
                        case Autodesk.Navisworks.Api.Units.Millimeters:
                            return DisplayUnit.DUT_SQUARE_MILLIMETERS;
                    }
                    break;
                case VariantDataType.DoubleVolume:
                    switch (documentUnit)
                    {
                        case Autodesk.Navisworks.Api.Units.Centimeters:
                            return DisplayUnit.DUT_CUBIC_CENTIMETERS;
                        case Autodesk.Navisworks.Api.Units.Feet:
                            return DisplayUnit.DUT_CUBIC_FEET;
                        case Autodesk.Navisworks.Api.Units.Inches:
                            return DisplayUnit.DUT_CUBIC_INCHES;
                        case Autodesk.Navisworks.Api.Units.Meters:
                            return DisplayUnit.DUT_CUBIC_METERS;
                        case Autodesk.Navisworks.Api.Units.Millimeters:
                            return DisplayUnit.DUT_CUBIC_MILLIMETERS;
                    }
                    break;

            }
            // Reached by the break after an inner switch without a match, and by every other data
            // type.
            return DisplayUnit.None;

        }



        /// <summary>
        /// Integer grid cell used as a HashSet key. Being a struct of three ints, it compares by
        /// field values.
        /// </summary>
        struct Int3
        {
            public int X;
            public int Y;
            public int Z;
        }

        /// <summary>
        /// Adds vertices to result, one per grid cell of size 1/tolerance. The map is shared across
        /// calls, so a cell filled earlier is not added again. A tolerance of 0 copies every vertex
        /// without merging.
        /// </summary>
        private void AddVertexExtents(Vector3[] vertices, List<Vector3> result, float tolerance, HashSet<Int3> map)
        {
            // avoid any calculations if we don't need them
            if (tolerance == 0)
            {
                // With zero tolerance the division below would be undefined, so vertices are
                // copied as they are.
                foreach (var v in vertices)
                    result.Add(new Vector3(v.X, v.Y, v.Z));
            }
            else
            {
                foreach (var v in vertices)
                {
                    Int3 t;
                    // The int casts truncate toward zero. Example: with tolerance 1, (2.7, -0.4,
                    // 5.9) goes to cell (2, 0, 5), and the stored point is (2, 0, 5).
                    t.X = (int)(v.X * tolerance);
                    t.Y = (int)(v.Y * tolerance);
                    t.Z = (int)(v.Z * tolerance);
                    // Only the first vertex in a cell is kept, as the cell's corner, which is
                    // enough for an extent estimate.
                    if (!map.Contains(t))
                    {
                        map.Add(t);
                        result.Add(new Vector3(t.X / tolerance, t.Y / tolerance, t.Z / tolerance));
                    }
                }
            }
        }
    }



}
