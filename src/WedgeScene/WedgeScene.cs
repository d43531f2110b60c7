using OpenTK;
using Scene3D;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace MeshView.MeshDecimation.WedgeScene
{
    /// <summary>
    /// A wedge is one corner record of three ints in Wedges: vertex index, normal index, texture
    /// index, in that order. Faces hold wedge indices, so two corners share attributes only when
    /// they share a wedge.
    /// </summary>
    public class WedgeScene
    {
        private const char COMMENT = '#';
        private const string VERTEX = "v";
        private const string VERTEX_NORMAL = "vn";
        private const string VERTEX_TEXTURE = "vt";
        private const string FACE = "f";

        // Auxiliary lines of text as parameters in obj format file.
        private const string MTLLIB = "mtllib";

        private static char[] DELIMITERS = new char[] { ' ', '\t' };

        public string FileName { get; set; } = "";

        public string MtlFile { get; set; } = "";

        public string TextureFileName { get; set; } = "";

        public bool TextureUpsideDown { get; set; } = true;

        // Estimated maximum coordinate of vertices to compute error of a new position of a vertex when contracting an edge.
        public float Max { get; set; } = 0;

        /// <summary>
        /// Only the initial capacity of the lists and dictionaries below; larger meshes still load,
        /// the lists just grow.
        /// </summary>
        private const int VERTICES = 200000;
       
        // Texture coordinates
        public List<Vector2> Textures { get; set; } = new List<Vector2>(VERTICES);

        // Position of vertexes in 3D space. Shared verteces among faces.
        public List<Vector3> Vertices { get; set; } = new List<Vector3>(VERTICES);

        // Estimation of vertex normals (shading)
        public List<Vector3> Normals { get; set; } = new List<Vector3>(VERTICES);

        //wedge [v1,n1,uv1, v2, n2, uv2, ...]
        public List<int> Wedges { get; set; } = new List<int>(3 * VERTICES);

        //Triangle Faces [ a1,b1,c1, ... ] a1,b1,c1 are indexes pointing to a wedge
        public List<int> Faces { get; set; } = new List<int>(3 * VERTICES);

        // Aux data structure for triangle intersections.   
        // Given a vertex there is a lis of wedges sharing the that vertex.
        //[vertex, [wedgesImplyingVertex]        
        public Dictionary<int, List<int>> VertexWedges { get; set; } = 
            new Dictionary<int, List<int>>(VERTICES);

        // List of faces associated to a wedge
        public Dictionary<int, List<int>> WedgeFaces { get; set; } = 
            new Dictionary<int, List<int>>(3 * VERTICES);

        public WedgeScene() { }

        /// <summary>
        /// Lists and the per-key lists of both dictionaries are copied, so edits to the copy leave
        /// this scene's index structure untouched.
        /// </summary>
        public WedgeScene CopyScene()
        {
            WedgeScene res = new WedgeScene();
            res.Max = Max;
            res.TextureFileName = TextureFileName;
            res.FileName = FileName;
            res.TextureUpsideDown = TextureUpsideDown;
            res.Textures = new List<Vector2>(Textures);
            res.Vertices = new List<Vector3>(Vertices);
            res.Normals = new List<Vector3>(Normals);
            res.Wedges = new List<int>(Wedges);
            res.Faces = new List<int>(Faces);
            res.MtlFile = MtlFile;
            res.VertexWedges = new Dictionary<int, List<int>>(VertexWedges.Count);
            foreach (var item in VertexWedges)
            {
                res.VertexWedges.Add(item.Key, new List<int>(item.Value));
            }
            res.WedgeFaces = new Dictionary<int, List<int>>(WedgeFaces.Count);
            foreach (var item in WedgeFaces)
            {
                res.WedgeFaces.Add(item.Key, new List<int>(item.Value));
            }
            return res;
        }

        /// <summary>
        /// From a given '.obj' triangle mesh loads 3D local information.
        /// </summary>
        /// <param name="fileName"></param>
        public void LoadFromObj(string fileName)
        {
            // Null or empty name loads nothing and leaves FileName unchanged.
            if (fileName == null || fileName.Length == 0)
                return;
            FileName = fileName;            
            // Looks for a sibling .mtl before reading, so MtlFile and TextureFileName are set even
            // if the OBJ has no mtllib line.
            loadTexture(fileName);
            StreamReader reader;
            if (fileName.EndsWith(".gz"))
                reader = new StreamReader(
                    new GZipStream(new FileStream(fileName, FileMode.Open),
                        CompressionMode.Decompress));
            else
                reader = new StreamReader(new FileStream(fileName, FileMode.Open));
            // A missing file throws from FileStream before any parsing; the reader is closed even
            // if reading throws.
            using (reader)
                ReadObj(reader);

        }

        // Returns the list of wedges associated to a particular vertex
        private List<int> GetVertexWedges(int vertex)
        {
            // Creates the entry on first use, so callers can always append to the returned list
            // and it stays stored in VertexWedges.
            if (!VertexWedges.ContainsKey(vertex))
            {
                List<int> aux1 = new List<int>();
                VertexWedges.Add(vertex, aux1);
                return aux1;
            }
            else
            {
                return VertexWedges[vertex];
            }
        }

        // Associates a wedge for a given vector where I define a wedge by a vertex (v) 
        // and two attributes (n-texture coordinate) and (n-normal coordinate)
        private int GetWedgeForAttribute(int vertex, int ti, int ni)
        {
            List<int> vs = GetVertexWedges(vertex);
            // Reuses an existing wedge only when both normal and texture index match; a vertex
            // with two UV seams gets one wedge per distinct pair.
            for (int i = 0; i < vs.Count; i++)
            {
                if (Wedges[3 * vs[i] + 1] == ni && Wedges[3 * vs[i] + 2] == ti)
                    return vs[i];
            }

            //If it don't found any wedge for those textures ans normals.
            //It add a wedge for this vertex

            // Creates a new wedge.
            Wedges.Add(vertex);
            Wedges.Add(ni);
            Wedges.Add(ti);
            // The index of the new wedge is the triple count minus one, e.g. after adding the 5th
            // triple Count is 15 and the wedge is 4.
            vs.Add(Wedges.Count / 3 - 1);
            return Wedges.Count / 3 - 1;
        }

        /// <summary>
        /// Associates a wedge with a given face
        /// </summary>
        /// <param name="face"></param>
        /// <param name="wedge"></param>
        private void AssociateWedgeFace(int face, int wedge)
        {
            if (!WedgeFaces.ContainsKey(wedge))
            {
                List<int> aux1 = new List<int>();
                WedgeFaces.Add(wedge, aux1);
                aux1.Add(face);
            }
            else
            {
                // Keeps a face listed once even if the same wedge appears in two corners of it.
                if (!WedgeFaces[wedge].Contains(face)) WedgeFaces[wedge].Add(face);
            }
        }

        /// <summary>
        /// Loads the obj triangle mesh.
        /// Assumption: All faces have three edges. Only triangles mesh are allowed
        /// </summary>
        /// <param name="reader"></param>
        private void ReadObj(StreamReader reader)
        {
            if (reader == null)
                return;
            int[] ff = new int[3], aux = new int[3];
            Vector3 v;
            Vector2 t;
            Vector3 vn;

            do
            {
                string ln = reader.ReadLine();

                if (ln == null)
                    break;
                // Everything after '#' is dropped, including inline comments after data.
                int i = ln.IndexOf(COMMENT);                
                if (i >= 0) ln = ln.Substring(0, i);
                string[] tokens = ln.Split(DELIMITERS, StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length < 1)
                    continue;

                switch (tokens[0])
                {
                    // loads all materials and textures
                    case MTLLIB:
                        FileInfo fileInfo = new FileInfo(FileName);
                        loadTexture(Path.Combine(fileInfo.Directory.FullName, tokens[1]));
                        continue;
                    // if obj format encounters a vertex read it and store it in Vertices list.
                    case VERTEX:
                        {
                            // Store coordinates.
                            if (tokens.Length < 4)
                                continue;
                            // Non-short-circuit & keeps all three TryParse calls running; any
                            // failure skips the whole line.
                            if (!(float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.X)
                                & float.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.Y)
                                & float.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v.Z)))
                                continue;
                            // Max is the largest absolute coordinate seen, e.g. v 3 -7 2 makes it
                            // at least 7; it scales the texture error test.
                            Max = Math.Max(Max, 
                                Math.Max(Math.Max(Math.Abs(v.X), Math.Abs(v.Y)), Math.Abs(v.Z)));
                            Vertices.Add(v);
                        }
                        continue;
                    // if obj format encounters texture read it and store it in Textures list. 
                    // V values are 1.0 - t.Y if there is a image flip over y
                    case VERTEX_TEXTURE:
                        if (tokens.Length < 3)
                            continue;
                        if (!(float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out t.X)
                            & float.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out t.Y)))
                            continue;
                        // Store texture.
                        if (TextureUpsideDown) t.Y = 1 - t.Y;
                        Textures.Add(t);
                        continue;
                    // If obj format encounters normal vector read it and it it in Normals list.
                    case VERTEX_NORMAL:
                        if (tokens.Length < 4)
                            continue;
                        if (!(float.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out vn.X)
                            & float.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out vn.Y)
                            & float.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out vn.Z)))
                            continue;

                        Normals.Add(vn);
                        continue;
                    // if obj format encounters face read it and it it in Face list.
                    // A face is a triangle so we read three vertices                   
                    case FACE:
                        if (tokens.Length < 4)
                            continue;
                        // Only the first three corners are read and stored; polygons with more
                        // corners are truncated to one triangle.
                        int n = 3;

                        // Read all the vertices
                        // For each vertex we have a list of attributes (vertex, normal texture)
                        // Wedge x parcially unifies vertex v, texture t and normal n 
                        for (int j = 0; j < n; j++)
                        {
                            aux[j] = -1;
                            string[] att = tokens[j + 1].Split(new char[] {'/'});
                            int t2 = 0, n2 = 0;

                            // Index 0 is invalid in OBJ; a bad corner breaks out and leaves aux[j]
                            // at -1, and the line is skipped below.
                            if (!int.TryParse(att[0], out ff[j]) || ff[j]==0) break;
                            // Positive OBJ indices are 1-based; negative ones count back from the
                            // entries read so far, -1 being the last.
                            if (ff[j] > 0) ff[j]--;
                            else ff[j] += Vertices.Count;
                            if (att.Length > 1)
                            {
                                // A missing texture or normal field (e.g. "5//3") parses as 0 and
                                // ends up as index 0 after the decrement step, not as "absent".
                                if (!int.TryParse(att[1], out t2)) t2 = 0;
                                if (att.Length > 2)
                                {
                                    if (!int.TryParse(att[2], out n2)) n2 = 0;
                                }
                            }
                            if (t2 != 0)
                            {
                                if (t2 > 0) t2--;
                                else t2 += Textures.Count;
                            }
                            if (n2 != 0)
                            {
                                if (n2 > 0) n2--;
                                else n2 += Normals.Count;
                            }
                            aux[j]=GetWedgeForAttribute(ff[j], t2, n2);
                        }
                        if (aux[0] < 0 || aux[1] < 0 || aux[2] < 0)
                            continue;
                        // Stores the face
                        Faces.Add(aux[0]);
                        Faces.Add(aux[1]);
                        Faces.Add(aux[2]);
                        // The face index is the current triangle count minus one, since the three
                        // corners were just appended.
                        AssociateWedgeFace(Faces.Count / 3 - 1, aux[0]);
                        AssociateWedgeFace(Faces.Count / 3 - 1, aux[1]);
                        AssociateWedgeFace(Faces.Count / 3 - 1, aux[2]);
                        continue;
                    // Lines and other information are not handled.
                    default:                        
                        continue;
                }
            }
            while (!reader.EndOfStream);
            // Corners without a texture or normal index point at entry 0, so a file with none
            // gets a zero one.
            if (Textures.Count == 0) Textures.Add(Vector2.Zero);
            if (Normals.Count == 0) Normals.Add(Vector3.Zero);
        }

        // Loads the texture (.mtl file) avoiding loading material vector graphics textures.
        // Available textures in .mtl for phong shading of a triangle mesh: map_Ka, map_Kd, map_Ks.
        // Avaliable textures in .mtl for phong shading of a triangle mesh: Ns, Ka, Kd, Ks, ....
        // A .mtl file provides transforms for textures and allows to combine multiple textures using
        // linear algebra operators and the transformations done in phong shading. 
        // In this simplification we combine a single material mask with a single U-V texture. 
        private void loadTexture(string fileName)
        {
            FileInfo file = new FileInfo(fileName);
            // Drops the extension, and ".gz" before it, e.g. "a.b.obj.gz" becomes "a.b".
            List<string> name = file.Name.Split('.').ToList();
            if (name.Count > 2 && name[name.Count - 1] == "gz") name.RemoveAt(name.Count - 1);
            name.RemoveAt(name.Count - 1);
            string nameWithoutExtension = String.Join(".", name);
            // Matches any file whose name ends with that stem plus ".mtl", so "xab.mtl" also
            // matches "ab"; the first match wins.
            var files = Directory.EnumerateFiles(file.DirectoryName).Where(f => f.EndsWith(nameWithoutExtension + ".mtl"));
            if (files.Count() > 0)
            {
                string mtlFile = files.First();
                MtlFile = mtlFile;
                // Path.Combine returns mtlFile unchanged when it is already a full path, as
                // EnumerateFiles yields.
                string[] lines = File.ReadAllLines(Path.Combine(file.DirectoryName, mtlFile));
                // Selects one from all the textures available
                foreach (var line in lines)
                    if (line.StartsWith("map_Ka") || line.StartsWith("map_Kd") || line.StartsWith("map_Ks"))
                    {
                        // Splits on single spaces, so texture names with spaces or option flags
                        // before the name are not picked up.
                        string[] cols = line.Split(' ');
                        if (cols.Length > 1)
                        {
                            // Only valide texture formats.
                            if (cols[1].Length > 0 &&
                                (cols[1].ToLower().EndsWith("bmp") || cols[1].ToLower().EndsWith("png") ||
                                 cols[1].ToLower().EndsWith("jpg")))
                            {
                                TextureFileName = Path.Combine(file.DirectoryName, cols[1]);
                                // The first map_Ka, map_Kd or map_Ks line with a bmp, png or jpg
                                // name is used; later ones are ignored.
                                break;
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Add a wedge to a given list of wedges (e.g. edge: two wedges)
        /// It is use is to unity wedges
        /// </summary>
        /// <param name="wedges"></param>
        /// <returns></returns>
        private int AddWedge(IEnumerable<int> wedges)
        {
            // Index the new wedge will have once its triple is appended below.
            int wedge = Wedges.Count / 3;
            Vector3 vertex = Vector3.Zero, normal = Vector3.Zero;
            Vector2 txtCoord = Vector2.Zero;
            foreach (int w in wedges)
            {                
                vertex += Vertices[Wedges[3 * w]];
                txtCoord += Textures[Wedges[3 * w + 2]];
                normal += Normals[Wedges[3 * w + 1]];
            }
            // The averaged attributes overwrite the entries of the first wedge in place, so every
            // other wedge referencing those indices also sees the mean, e.g. positions 0 and 2
            // become 1.
            Vertices[Wedges[3*wedges.First()]] = vertex / wedges.Count();
            Textures[Wedges[3*wedges.First() + 2]] = txtCoord / wedges.Count();
            Normals[Wedges[3 * wedges.First() + 1]] = normal / wedges.Count();
            // The new wedge points at the same vertex, normal and texture entries as the first
            // input wedge.
            Wedges.Add(Wedges[3 * wedges.First()]);
            Wedges.Add(Wedges[3 * wedges.First() + 1]);
            Wedges.Add(Wedges[3 * wedges.First() + 2]);
            // Added with an empty face list; UnifyWedges fills it and it is not added to
            // VertexWedges.
            WedgeFaces.Add(wedge, new List<int>());
            return wedge;
        }

        /// <summary>
        /// If exists a face with a wedge w1 and wedge w2 a new wedge w3 is generated
        /// that is the mean of w1 and w2. Such new wedge w3 share the same position that w1 and w2.
        /// </summary>
        /// <param name="wedges"></param>
        /// <returns></returns>
        public int UnifyWedges(List<int> wedges)
        {
            int res = AddWedge(wedges);

            // Remove all duplicated wedges
            foreach (var wedge in wedges)
            {
                // Each merged wedge is dropped from its vertex list, but the new wedge is not
                // added to any vertex list here.
                List<int> wv = VertexWedges[Wedges[3 * wedge]];
                wv.Remove(wedge);
                if (WedgeFaces.ContainsKey(wedge))
                {
                    foreach (var face in WedgeFaces[wedge])
                    {
                        // A face reached through several merged wedges is added again each time,
                        // so this list may hold duplicates.
                        WedgeFaces[res].Add(face);
                        // All three corners are checked, so a face whose corners were two merged
                        // wedges ends up with the new wedge twice.
                        if (Faces[3 * face] == wedge) Faces[3 * face] = res;
                        if (Faces[3 * face + 1] == wedge) Faces[3 * face + 1] = res;
                        if (Faces[3 * face + 2] == wedge) Faces[3 * face + 2] = res;
                    }
                    WedgeFaces.Remove(wedge);
                }
            }
            return res;
        }

        /// <summary>
        /// Convert a wedge geometry into a brep geometry while preserving attributes.
        /// </summary>
        /// <param name="scene"></param>
        public void ToScene(SceneBrep scene)
        {
            scene.Reset();
            int[] vertex = new int[3];
            // Every face becomes its own three scene vertices; nothing is shared, so seams and
            // attributes stay per corner.
            for (int i = 0; i < Faces.Count / 3; i++)
            {
                int unif = -1;
                for (int k = 0; k < 3; k++)
                {
                    // Compares consecutive corners here and corners 2 and 0 below, so a face with
                    // two corners on one vertex is dropped.
                    if (unif == Wedges[3 * Faces[3 * i + k]])
                    {
                        unif = -1;
                        break;
                    }
                    unif = Wedges[3 * Faces[3 * i + k]];
                    // Vertices are added to the scene before the degeneracy check ends, so a
                    // skipped face still leaves its vertices in the scene.
                    vertex[k] = scene.AddVertex(Vertices[Wedges[3 * Faces[3 * i + k]]]);
                    scene.SetNormal(vertex[k], Normals[Wedges[3 * Faces[3 * i + k] + 1]]);
                    scene.SetTxtCoord(vertex[k], Textures[Wedges[3 * Faces[3 * i + k] + 2]]);
                }
                if (unif != -1 && unif != Wedges[3 * Faces[3 * i]])
                    scene.AddTriangle(vertex[0], vertex[1], vertex[2]);
            }
        }

        /// <summary>
        /// Save the structure of data into an obj format file
        /// </summary>
        /// <param name="file"></param>
        public void SaveToObj(string file)
        {
            // Change culture for proper .obj writing double with '.' instead of ','
            // independently of the local language configuration.
            CultureInfo c = Thread.CurrentThread.CurrentCulture;
            CultureInfo ui = Thread.CurrentThread.CurrentUICulture;
            // en-US makes float interpolation use '.' as the decimal separator in the lines below.
            CultureInfo ci = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            // Write the mtl line in obj file
            FileInfo fileInfo = new FileInfo(FileName.Length > 0 ? FileName : file);
            List<string> name = fileInfo.Name.Split('.').ToList();
            name.RemoveAt(name.Count - 1);
            string nameWithoutExtension = String.Concat(name);
            var files = Directory.EnumerateFiles(fileInfo.DirectoryName).Where(f => f.EndsWith(nameWithoutExtension + ".mtl"));
            // FileMode.Create truncates an existing file.
            using StreamWriter writer = new StreamWriter (File.Open(file, FileMode.Create));
            // Only the stored mtl path is written; usemtl always names texmap regardless of the
            // material file content.
            if (MtlFile.Length > 0)
            {
                writer.Write($"{MTLLIB} ");
                writer.WriteLine(MtlFile);
                writer.WriteLine("usemtl texmap");
                writer.WriteLine();
            }
            // All vertex, texture and normal entries are written, including ones no face
            // references any more, so indices in Wedges stay valid 1-based.
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vector3 v = Vertices[i];
                writer.WriteLine($"{VERTEX} {v.X} {v.Y} {v.Z}");
            }
            for (int i = 0; i < Textures.Count; i++)
            {
                Vector2 vt = Textures[i];
                float v = TextureUpsideDown ? 1 - vt.Y : vt.Y;
                writer.WriteLine($"{VERTEX_TEXTURE} {vt.X} {v}");
            }
            for (int i = 0; i < Normals.Count; i++)
            {
                Vector3 vn = Normals[i];
                writer.WriteLine($"{VERTEX_NORMAL} {vn.X} {vn.Y} {vn.Z}");
            }
            for (int i = 0; i < Faces.Count / 3; i++)
            {
                writer.Write($"{FACE} ");
                for (int j = 0; j < 3; j++)
                {
                    int wedge = Faces[3 * i + j];
                    // OBJ corner order is vertex/texture/normal, while a wedge stores vertex,
                    // normal, texture; hence offsets 0, 2, 1, each plus one for 1-based.
                    writer.Write($"{Wedges[3 * wedge] + 1}/{Wedges[3 * wedge + 2] + 1}/{Wedges[3 * wedge + 1] + 1} ");
                }
                writer.WriteLine();
            }
            writer.Close();

            //Restore culture
            Thread.CurrentThread.CurrentCulture = c;
            Thread.CurrentThread.CurrentUICulture = ui;
        }

        public IEnumerable<Vector3> FaceVertices(int face)
        {
            yield return GetFaceVertex(face, 0);
            yield return GetFaceVertex(face, 1);
            yield return GetFaceVertex(face, 2);
        }

        public IEnumerable<int> FaceVerticesId(int face)
        {
            yield return GetFaceVertexId(face, 0);
            yield return GetFaceVertexId(face, 1);
            yield return GetFaceVertexId(face, 2);
        }

        /// <summary>
        /// Edges are returned as wedge index pairs, while GetFaceEdge returns ordered vertex index
        /// pairs.
        /// </summary>
        public IEnumerable<(int, int)> FaceEdges(int face)
        {            
            yield return (Faces[3 * face], Faces[3 * face + 1]);
            yield return (Faces[3 * face + 1], Faces[3 * face + 2]);
            yield return (Faces[3 * face + 2], Faces[3 * face]);
        }

        /// <summary>
        /// Puts the smaller index first so (a,b) and (b,a) compare equal as keys.
        /// </summary>
        public (int, int) OrderEdge((int, int) edge)
        {
            if (edge.Item1 > edge.Item2)
                return (edge.Item2, edge.Item1);
            else
                return edge;
        }

        public (int, int) GetFaceEdge(int face, int edge)
        {
            switch (edge)
            {
                case 0:                    
                    return OrderEdge((GetFaceVertexId(face, 0), GetFaceVertexId(face, 1)));
                case 1:
                    return OrderEdge((GetFaceVertexId(face, 1), GetFaceVertexId(face, 2)));
                default:
                    return OrderEdge((GetFaceVertexId(face, 2), GetFaceVertexId(face, 0)));
            }
        }

        public int GetFaceTextureId(int face, int vertex)
        {
            return Wedges[3 * Faces[3 * face + vertex] + 2];
        }

        public int GetFaceNormalId(int face, int vertex)
        {
            return Wedges[3 * Faces[3 * face + vertex] + 1];
        }

        public int GetFaceVertexId(int face, int vertex)
        {
            return Wedges[3 * Faces[3 * face + vertex]];
        }

        public Vector2 GetFaceTexture(int face, int vertex)
        {
            return Textures[Wedges[3 * Faces[3 * face + vertex] + 2]];
        }

        public void SetFaceVertex(int face, int vertex, Vector3 v)
        {
            Vertices[Wedges[3 * Faces[3 * face + vertex]]] = v;
        }

        public void SetFaceNormal(int face, int vertex, Vector3 normal)
        {
            Normals[Wedges[3 * Faces[3 * face + vertex] + 1]] = normal;
        }

        public void SetFaceTexture(int face, int vertex, Vector2 txt)
        {
            Textures[Wedges[3 * Faces[3 * face + vertex] + 2]] = txt;
        }

        public Vector3 GetFaceVertex(int face, int vertex)
        {
            return Vertices[Wedges[3 * Faces[3 * face + vertex]]];
        }

        /// <summary>
        /// Returns all wedges that are associated with the given edge.
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public List<int> EdgeWedges((int, int) edge)
        {
            // Throws KeyNotFoundException when either vertex never had a wedge; a wedge shared by
            // both lists appears twice.
            return VertexWedges[edge.Item1].Concat(VertexWedges[edge.Item2]).ToList();
        }


        public Vector3 GetVertex(int v)
        {
            return Vertices[v];
        }

        public Vector3 GetWedgeVertex(int w)
        {
            return Vertices[Wedges[3 * w]];
        }

        public Vector2 GetTxtCoord(int w)
        {
            return Textures[Wedges[3 * w + 2]];
        }

        public Vector3 GetNormal(int w)
        {
            return Normals[Wedges[3 * w + 1]];
        }

        /// <summary>
        /// It can be done both with only one vertex or with all wedges share the same vertex
        /// </summary>
        /// <param name="wedges"></param>
        /// <param name="vertex"></param>
        /// <returns></returns>
        public int UpdateVertexForWedges(List<int> wedges, Vector3 vertex)
        {
            // Appends a fresh vertex instead of moving the old one, so other wedges still on the
            // old vertex keep their position.
            int vid = Vertices.Count;
            Vertices.Add(vertex);
            foreach(var w in wedges)
                Wedges[3 * w] = vid;
            // Throws if vid is already a key; the list is copied so later changes to wedges do not
            // change the map.
            VertexWedges.Add(vid, wedges.ToList());
            return vid;
        }        
    }
}
