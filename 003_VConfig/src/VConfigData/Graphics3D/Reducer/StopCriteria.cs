/*
 * Stop conditions for the pair contraction loop. Each ShouldStop counts live faces as model
 * triangles minus degenerate ones, and compares that count, the next pair's contraction cost, or
 * both with a limit. Init runs once per model, and only the percentage criterion does anything in
 * it.
 */
namespace VConfigData.Graphics3D.Reducer
{
    public class MaxContractionCostStopCriteria : StopCriteria
    {
        private double max = 0.01;

        public void Init(Model model)
        {
        }

        public double GetMaxContractionCost()
        {
            return this.max;
        }

        public void SetMaxContractionCost(double s)
        {
            this.max = s;
        }

        public bool ShouldStop(Model model, Pair pair)
        {
            // Stops when no live faces remain, or when the next pair costs more than max (default
            // 0.01).
            int numFaces = model.Triangles.Count - model.GetDegeneratedTriangles();
            if (numFaces < 1)
            {
                return true; //No faces left
            }
            return (pair.ContractionCost > this.max);
        }
    }

    public class PercentageOfFacesStopCriteria : StopCriteria
    {
        private int stopSize;
        private int percentage = 10;

        public void Init(Model model)
        {
            // Uses integer arithmetic, so 1234 triangles at 10% gives a stopSize of 123. Until
            // Init is called, stopSize is 0.
            this.stopSize = model.Triangles.Count * this.percentage / 100;
        }

        public int GetStopFacePercentage()
        {
            return this.percentage;
        }

        public void SetStopFacePercentage(int s)
        {
            this.percentage = s;
        }

        public bool ShouldStop(Model model, Pair pair)
        {
            int numFaces = model.Triangles.Count - model.GetDegeneratedTriangles();
            return ((numFaces <= this.stopSize));
        }
    }

    public class NFacesStopCriteria : StopCriteria
    {
        private int stopSize = 1000;

        public void Init(Model model)
        {
        }

        public int GetStopFaceCount()
        {
            return this.stopSize;
        }

        public void SetStopFaceCount(int s)
        {
            this.stopSize = s;
        }

        public bool ShouldStop(Model model, Pair pair)
        {
            int numFaces = model.Triangles.Count - model.GetDegeneratedTriangles();
            return ((numFaces <= this.stopSize));
        }
    }

    public class MaxContractionCostNumFacesCriteria : StopCriteria
    {
        private double max = 0.01;
        private int maxfaces = 10000000;
        private int minfaces = 1;

        public double MaxContractionCost
        {
            get { return this.max; }
            set { this.max = value; }
        }
        public int MaxFaces
        {
            get { return this.maxfaces; }
            set { this.maxfaces = value; }
        }
        public int MinFaces
        {
            get { return minfaces; }
            set { minfaces = value; }
        }

        public void Init(Model model)
        {
        }

        /// <summary>
        /// The checks run in order. First, reaching minfaces always stops. Next, while faces exceed
        /// maxfaces, contraction continues whatever the cost. Last, the cost is compared with max.
        /// For example, with maxfaces 500, 800 faces and cost 5, it continues; with 400 faces and
        /// cost 0.02 against a max of 0.01, it stops.
        /// </summary>
        public bool ShouldStop(Model model, Pair pair)
        {
            int numFaces = model.Triangles.Count - model.GetDegeneratedTriangles();
            if (numFaces <= this.minfaces)
            {
                return true;
            }
            if (numFaces > this.maxfaces)
            {
                return false;
            }

            if (pair.ContractionCost <= this.max)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
