/*
 * Builds and combines quadric error functions for mesh decimation, where the error of an extended
 * point v (a position followed by attribute values) is vᵀAv + 2bᵀv + c. A per-face instance holds
 * a 3x3 positional block A, a vector b with position and attribute entries, the weighted attribute
 * gradients g, and a face count in Diagonal. Faces are summed with +. ConstructQEFFromWedgeQEFs
 * then expands summed wedge quadrics into one full square system. FindMin solves that system,
 * either fully or with the position held fixed, and Evaluate scores a point.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using OpenTK;
using System;
using System.Linq;

namespace MeshView.MeshDecimation {
    public class QEF {
        /// <summary>
        /// Shared by every instance; a condition number above this, or one that cannot be computed,
        /// counts as ill-conditioned.
        /// </summary>
        public static double IllConditioned { get; set; } = 1e18;
        public Matrix<double> A { get; set; }
        public Vector<double> b { get; set; }
        /// <summary>
        /// One 3-vector per attribute: the in-plane gradient already multiplied by its error
        /// weight. ConstructQEFFromWedgeQEFs places its negation in the off-diagonal blocks.
        /// </summary>
        public Vector<double>[] g { get; set; }
        public double c { get; set; }
        /// <summary>
        /// Face count for the attribute diagonal: 1 per face with area and 0 for a degenerate one,
        /// summed by +. For example, three faces give 3.
        /// </summary>
        public double Diagonal { get; set; } = 1.0;
        public double GeometricErrorWeight { get; set; } = 1.0;
        public double TextureErrorWeight { get; set; } = 1e-17;
        public double NormalErrorWeight { get; set; } = 1e-17;

        public bool IsIllConditioned() {
            return ConditionNumber() > IllConditioned;
        }

        public double ConditionNumber() {
            // Any exception from the library's condition number computation becomes infinity, so
            // IsIllConditioned reports true instead of throwing.
            try {
                return A.ConditionNumber();
            } catch {
                return double.PositiveInfinity;
            }
        }

        private static void AddSubvector(Vector<double> v, Vector<double> sub) {
            for (int i = 0; i < sub.Count; i++) {
                v[i] += sub[i];
            }
        }

        public static Vector<double> Cross(Vector<double> l, Vector<double> r) {
            return DenseVector.OfArray(new double[] {
                l[1] * r[2] - l[2] * r[1],
                l[2] * r[0] - l[0] * r[2],
                l[0] * r[1] - l[1] * r[0]
            });
        }

        public static Vector<double> ToVector(Vector3 v) {
            return DenseVector.OfArray(new double[] { v.X, v.Y, v.Z });
        }

        public static Vector<double> ToVector(Vector2 v) {
            return DenseVector.OfArray(new double[] { v.X, v.Y });
        }

        /// <summary>
        /// Gives five entries per wedge, two texture coordinates then three normal components,
        /// which is why an attribute index above 1 selects NormalErrorWeight.
        /// </summary>
        private static Vector<double> GetAttribute(WedgeScene.WedgeScene scene, int w) {
            Vector2 txt = scene.GetTxtCoord(w);
            Vector3 n = scene.GetNormal(w);
            return DenseVector.OfArray(new double[] { txt.X, txt.Y, n.X, n.Y, n.Z });
        }

        /// <summary>
        /// Builds a homogeneous 4-vector whose first three entries come from v and whose fourth is
        /// val, so points pass 1 and directions pass 0.
        /// </summary>
        public static Vector<double> extend(Vector<double> v, double val = 1.0) {
            DenseVector result = DenseVector.Create(4, val);
            result.SetSubVector(0, 3, v);
            return result;
        }

        private QEF() { }

        /// <summary>
        /// Order matters here: ComputeAttributeQEF resets A, b and c to zero before accumulating,
        /// so the geometric plane term must be added after it.
        /// </summary>
        public QEF(MeshDecimation decimation, int triangleID) {
            WedgeScene.WedgeScene scene = decimation.Scene;//scene
            GeometricErrorWeight = decimation.GeometricErrorWeight;
            TextureErrorWeight = decimation.TextureErrorWeight;
            NormalErrorWeight = decimation.NormalErrorWeight;

            int w0 = scene.Faces[3 * triangleID + 0];
            int w1 = scene.Faces[3 * triangleID + 1];
            int w2 = scene.Faces[3 * triangleID + 2];
            Vector<double> v0 = ToVector(scene.GetWedgeVertex(w0));
            Vector<double> v1 = ToVector(scene.GetWedgeVertex(w1));
            Vector<double> v2 = ToVector(scene.GetWedgeVertex(w2));
            // Cross product length is twice the triangle area.
            Vector<double> A = Cross(v1 - v0, v2 - v0);
            double area = A.L2Norm();
            if (area == 0) {
                // A triangle without area has no plane and no attribute gradients: it adds
                // nothing, in the sizes the other faces have.
                int count = GetAttribute(scene, w0).Count;
                this.A = DenseMatrix.Create(3, 3, 0);
                this.b = DenseVector.Create(3 + count, 0);
                this.g = Enumerable.Repeat<Vector<double>>(DenseVector.Create(3, 0), count).ToArray();
                // Leaving Diagonal at 0 means + does not count this face toward the attribute
                // diagonal; only an exact zero area takes this path.
                Diagonal = 0;
                return;
            }
            Vector<double> n = A.Divide(area);//normalized normal

            // Plane offset that makes n·p + d the signed distance; for example, n=(0,0,1) through
            // v0=(0,0,1) gives d=-1.
            double d = -(n.DotProduct(v0));

            // The plane quadric (n·p + d)² expands to pᵀ(nnᵀ)p + 2d nᵀp + d², which supplies the
            // A, b and c terms added below.
            Matrix<double> geomError = n.ToColumnMatrix().Multiply(n.ToRowMatrix()).Multiply(GeometricErrorWeight);


            ComputeAttributeQEF(
                GetAttribute(scene, w0),
                GetAttribute(scene, w1),
                GetAttribute(scene, w2),
                ToVector(scene.GetWedgeVertex(w0)),
                ToVector(scene.GetWedgeVertex(w1)),
                ToVector(scene.GetWedgeVertex(w2)),
                n
            );

            this.A = this.A.Add(geomError);
            //geometric component
            AddSubvector(this.b, n.Multiply(d).Multiply(GeometricErrorWeight));
            this.c += d * d * GeometricErrorWeight;
        }

        private void ComputeAttributeQEF(
                Vector<double> attr0, Vector<double> attr1, Vector<double> attr2,
                Vector<double> point0, Vector<double> point1, Vector<double> point2, Vector<double> normal) {
            // Rows (p,1) and (n,0): solving V X = attributes finds, per attribute column, a
            // gradient g and offset d with g·p_j + d = attr_j at all three corners and g·n = 0, so
            // g lies in the face plane.
            DenseMatrix V = DenseMatrix.OfRowVectors(new Vector<double>[] {
                extend(point0,1),
                extend(point1,1),
                extend(point2,1),
                extend(normal,0),
            });
            DenseMatrix A = DenseMatrix.OfRowVectors(new Vector<double>[] {
                attr0, attr1, attr2,
                DenseVector.Create(attr0.Count, 0)
            });


            // For example, corners (0,0,0), (1,0,0) and (0,1,0) with normal (0,0,1) and attribute
            // values 2, 3, 2 give g=(1,0,0) and d=2.
            Matrix<double> inmat = V.Solve(A);
            double[] d = inmat.Row(3).ToArray();
            inmat = inmat.RemoveRow(3);
            // These columns are unweighted gradients; they are scaled by their weights in the last
            // loop.
            this.g = inmat.EnumerateColumns().ToArray();

            this.A = DenseMatrix.Create(3, 3, 0);
            this.b = DenseVector.Create(3 + inmat.ColumnCount, 0);
            this.c = 0;
            // Each term w(g·p + d - s)² expands to pᵀ(ggᵀ)p + 2d gᵀp - 2s g·p + s² - 2ds + d². So
            // A gets ggᵀ, b gets d·g on position and -d at the attribute slot, and c gets d². The
            // -g and s² parts come later from g and Diagonal.
            for (int i = 0; i < inmat.ColumnCount; i++) {
                double errorWeight = TextureErrorWeight;
                if (i > 1)//x,y are texture coordinates; n are normals
                    errorWeight = NormalErrorWeight;
                Vector<double> g_i = inmat.Column(i);
                this.A = this.A.Add(g_i.ToColumnMatrix().Multiply(g_i.ToRowMatrix()).Multiply(errorWeight));
                AddSubvector(this.b, g_i.Multiply(d[i]).Multiply(errorWeight));

                this.b[3 + i] -= d[i] * errorWeight;// to minimize deviation from texture coordinates
                this.c += d[i] * d[i] * errorWeight;
            }
            // Scaling happens after the accumulation loop, which used unweighted columns, so each
            // weight is applied once to A and once to g.
            for (int i = 0; i < g.Length; i++) {
                double errorWeight = TextureErrorWeight;
                if (i > 1)//x,y are texture coordinates; n are normals
                    errorWeight = NormalErrorWeight;
                g[i] = g[i].Multiply(errorWeight);
            }
        }

        /// <summary>
        /// A and b are deep copies; the g array is the same reference as in the source.
        /// </summary>
        public QEF Copy() {
            return new QEF() {
                A = DenseMatrix.OfMatrix(this.A),
                b = DenseVector.OfVector(this.b),
                c = this.c,
                Diagonal = this.Diagonal,
                g = this.g,
                GeometricErrorWeight = this.GeometricErrorWeight,
                TextureErrorWeight = this.TextureErrorWeight,
                NormalErrorWeight = this.NormalErrorWeight,
            };
        }

        /// <summary>
        /// Null acts as empty: null + null gives null, and one null side yields a copy of the
        /// other. Weights come from the left operand.
        /// </summary>
        public static QEF operator +(QEF l, QEF r) {
            if (l == null)
                return r == null ? null : r.Copy();
            if (r == null)
                return l.Copy();
            QEF result = new QEF() {
                A = l.A.Add(r.A),
                b = l.b.Add(r.b),
                c = l.c + r.c,
                Diagonal = l.Diagonal + r.Diagonal,
                GeometricErrorWeight = l.GeometricErrorWeight,
                TextureErrorWeight = l.TextureErrorWeight,
                NormalErrorWeight = l.NormalErrorWeight,
            };
            // If either side lacks g, the result's g stays null; otherwise its length comes from r
            // and the entries are summed pairwise.
            if (l.g != null && r.g != null) {
                result.g = new Vector<double>[r.g.Count()];
                for (int i = 0; i < result.g.Count(); i++) {
                    result.g[i] = l.g[i].Add(r.g[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Takes one summed QEF per wedge, all with equal attribute counts. Indices 0-2 hold the
        /// position, and wedge i's attribute j sits at 3 + i*attributeCount + j. For example, two
        /// wedges with five attributes give a 13x13 system, with wedge 1's first attribute at index
        /// 8.
        /// </summary>
        public static QEF ConstructQEFFromWedgeQEFs(params QEF[] wedgeQEFs) {
            int count = wedgeQEFs.Count();
            int attributeCount = wedgeQEFs[0].g.Count();
            Matrix<double> A = DenseMatrix.Create(3 + count * attributeCount, 3 + count * attributeCount, 0.0);
            Matrix<double> JTJ = wedgeQEFs[0].A;
            // The total face count over all wedges, not each wedge's own count, scales every
            // attribute diagonal entry.
            double diag = wedgeQEFs[0].Diagonal;
            for (int i = 1; i < count; i++) {
                JTJ = JTJ.Add(wedgeQEFs[i].A);
                diag += wedgeQEFs[i].Diagonal;
            }

            A.SetSubMatrix(0, 0, JTJ);

            double c = 0;
            Vector<double> b = DenseVector.Create(3 + count * attributeCount, 0.0);
            for (int i = 0; i < count; i++) {
                b[0] += wedgeQEFs[i].b[0];
                b[1] += wedgeQEFs[i].b[1];
                b[2] += wedgeQEFs[i].b[2];
                for (int j = 0; j < attributeCount; j++) {
                    // Weights are read from the first wedge only.
                    double errorWeight = wedgeQEFs[0].TextureErrorWeight;
                    if (j > 1)
                        errorWeight = wedgeQEFs[0].NormalErrorWeight;
                    // Sets the cross terms -g between position and this attribute, mirrored into
                    // the row to keep A symmetric; g already carries its weight.
                    A.SetColumn(3 + i * attributeCount + j, 0, 3, wedgeQEFs[i].g[j].Multiply(-1));
                    A.SetRow(3 + i * attributeCount + j, 0, 3, wedgeQEFs[i].g[j].Multiply(-1));
                    A[3 + i * attributeCount + j, 3 + i * attributeCount + j] = diag * errorWeight;
                    b[3 + i * attributeCount + j] = wedgeQEFs[i].b[3 + j];
                }
                c += wedgeQEFs[i].c;
            }

            // In the result, Diagonal and the weights keep their defaults and g is left null.
            return new QEF() {
                A = A,
                b = b,
                c = c
            };
        }

        /// <summary>
        /// Holds the position at v and sets each attribute where the error's derivative is zero:
        /// column i's position part · p + A[i,i]·s + b[i] = 0. Requires A square with b's size, as
        /// ConstructQEFFromWedgeQEFs builds it; a zero A[i,i] yields infinity or NaN.
        /// </summary>
        public Vector<double> FindMin(Vector3 v) {
            Vector<double> position = ToVector(v);
            DenseVector result = DenseVector.Create(b.Count, 0);
            result.SetSubVector(0, 3, position);
            for (int i = 3; i < b.Count; i++) {
                // The attribute block is diagonal, so each entry is minimized on its own.
                result[i] = -(A[0, i] * position[0] + A[1, i] * position[1]
                    + A[2, i] * position[2] + b[i]) / A[i, i];
            }
            return result;
        }

        /// <summary>
        /// Setting the gradient 2Av + 2b to zero gives Av = -b; the solve needs A square and sized
        /// like b.
        /// </summary>
        public Vector<double> FindMin() {
            return A.Solve(b.Multiply(-1));
        }

        /// <summary>
        /// At this unconstrained minimum the value equals c - bᵀA⁻¹b.
        /// </summary>
        public double Evaluate() {
            return Evaluate(this.FindMin());
        }

        /// <summary>
        /// Computes the full quadric vᵀAv + 2bᵀv + c; v must have b's length.
        /// </summary>
        public double Evaluate(Vector<double> v) {
            return v.DotProduct(A.Multiply(v)) + 2 * b.DotProduct(v) + c;
        }
    }
}
