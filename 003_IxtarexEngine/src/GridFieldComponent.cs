/*
 * Holds a GridField<T> of cell values and converts it to and from the text kept in
 * SerializationData. Reading that property run-length encodes the cells, naming each value with
 * GetValueName. Writing it accepts the run-length form or two uncompressed forms, clears the field
 * and refills it inside BeginUpdate/EndUpdate. Text set before OnCreate is only stored in
 * serializationData, and OnCreate applies it again once the component exists. After creation,
 * every change raised by the field marks SerializationData as a template override.
 */
namespace Ixtarex.Engine {
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    using Ixtarex.Templates;
    using Ixtarex.Util;

    public class GridFieldComponent<T> : Component {
        /// <summary>
        /// Null until OnCreate runs, so it holds text assigned during loading; OnCreate sets it to
        /// "", and from then on the setter parses instead of storing.
        /// </summary>
        string serializationData;

        public string GridTexture { get; set; } = "3d/Objects/Textures/DefaultGrid.png";
        public string GridEmptyTexture { get; set; } = "3d/Objects/Textures/DefaultGridEmpty.png";

        public GridFieldComponent() {
            this.field = new GridField<T>();
            // Subscribed in the constructor, so every field change reaches field_Changed for the
            // whole life of the component.
            this.field.Changed += this.field_Changed;

            // World units per cell side; GetValueAt divides positions by it.
            this.TileSize = 5f;
        }

        /// <summary>
        /// Only enum types are supported: this returns all of T's enum values and throws
        /// NotSupportedException for any other T.
        /// </summary>
        public virtual T[] Editables {
            get {
                if (!typeof(T).IsEnum)
                    throw new NotSupportedException();

                return (T[])Enum.GetValues(typeof(T));
            }
        }

        void field_Changed(object sender, EventArgs e) {
            // Changes made before the component is created, such as while loading, do not mark
            // SerializationData as overridden.
            if (this.Created)
                this.SetTemplateOverride("SerializationData", true);
        }
        
        public virtual string GetValueName(T value) {
            return StringConvert.ToString(value);
        }

        /// <summary>
        /// The value starts as default(T) and the parse result is ignored, so a name StringConvert
        /// cannot parse yields whatever value holds after the call.
        /// </summary>
        protected virtual T GetValueFromName(string name) {
            T value = default(T);
            StringConvert.TryParseString(name, ref value);

            return value;
        }

        public virtual Color GetValueColor(T value) {
            return Color.Grey;
        }

        /// <summary>
        /// Each coordinate is divided by TileSize and floored: with TileSize 5, position (12, -3)
        /// gives 2.4 and -0.6, so the cell read is [2, -1].
        /// </summary>
        public T GetValueAt(Vector2 pos) {
            return this.Field[GameMath.FloorInt(pos.X / this.TileSize), GameMath.FloorInt(pos.Y / this.TileSize)];
        }

        /// <summary>
        /// The first set of SerializationData only stores the text, so it is applied again here
        /// once the component exists; from then on every set is parsed.
        /// </summary>
        protected override void OnCreate() {
            base.OnCreate();

            var stored = this.serializationData;
            // Setting "" before the assignment makes the setter parse the stored text instead of
            // storing it again.
            this.serializationData = "";
            if (stored != null)
                this.SerializationData = stored;
        }

        [TemplateIgnore(true)]
        [Browsable(false)]
        public float TileSize { get; protected set; }
        [TemplateIgnore(true)]
        [Browsable(false)]
        public virtual bool Editable { get { return true; } }

        [Browsable(false)]
        public string SerializationData {
            get {
                //
                // Run Length Encoding
                //

                string serializationFormat = "[GridFieldRLE ({1}, {2}, {3}, {4}) {0}[{5}]]";
                // Each run is written as name*count, joined with commas; the setter below reads
                // the count as the number of consecutive cells that share that value.
                string data = string.Join(",", this.Field.Select(X => this.GetValueName(X)).RunLengthEncode().Select(X => X.Item1 + "*" + X.Item2));
                // The type name ({0}) follows the bounds ({1} to {4} as MinX, MinY, MaxX, MaxY),
                // in the order the setter's patterns expect.
                return string.Format(serializationFormat, typeof(T).Name,
                                     this.Field.Bounds.MinX, this.Field.Bounds.MinY, this.Field.Bounds.MaxX, this.Field.Bounds.MaxY, data);
            }
            set {
                // An assignment before OnCreate, made while loading, is only kept until OnCreate
                // (null until OnCreate has run).
                if (this.serializationData == null) {
                    this.serializationData = value;
                    return;
                }

                //
                // Run Length Encoding
                //

                // Regex to parse the data and extract the type and the bounds of the grid
                var regex1 = new Regex(@"\s*\[\s*GridFieldRLE\s+\(\s*(?<MinX>-?[0-9]+)\s*,\s*(?<MinY>-?[0-9]+)\s*,\s*(?<MaxX>-?[0-9]+)\s*,\s*(?<MaxY>-?[0-9]+)\s*\)\s+(?<Type>[a-zA-Z_][a-zA-Z_0-9]*)\s*\[(?<Data>.*)\]\s*\]\s*");
                Match match = regex1.Match(value);
                if (match.Success) {
                    // Each comma-separated entry must be name*count; an entry without '*' throws
                    // IndexOutOfRangeException, and a count that is not an integer throws
                    // FormatException.
                    var compressedData = match.Groups["Data"].Value.Split(new[] { ',' }).Select(X => X.Split(new[] { '*' })).Select(X => Tuple.Create(this.GetValueFromName(X[0]), Int32.Parse(X[1], CultureInfo.InvariantCulture))).ToArray();

                    int minX = Int32.Parse(match.Groups["MinX"].Value, CultureInfo.InvariantCulture);
                    int minY = Int32.Parse(match.Groups["MinY"].Value, CultureInfo.InvariantCulture);
                    int maxX = Int32.Parse(match.Groups["MaxX"].Value, CultureInfo.InvariantCulture);
                    int maxY = Int32.Parse(match.Groups["MaxY"].Value, CultureInfo.InvariantCulture);

                    // BeginUpdate runs before Clear, and the finally block calls EndUpdate even if
                    // decoding throws partway through.
                    this.BeginUpdate();
                    this.Field.Clear();
                    try {
                        this.Field.Reserve(new GridFieldBounds { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY });

                        // Cells are filled row by row, each row from MinX to MaxX. For bounds (0,
                        // 0, 1, 1) and data 0*3,1*1, cells (0,0), (1,0) and (0,1) get 0 and (1,1)
                        // gets 1; runs that sum to fewer cells than the bounds hold run past the
                        // array and throw.
                        int itemIndex = 0, count = 0;
                        for (int j = 0; j <= maxY - minY; j++)
                            for (int i = 0; i <= maxX - minX; i++) {
                                // i and j count from zero, so the bounds' minimum is added back to
                                // get the real cell coordinate.
                                this.Field[i + minX, j + minY] = compressedData[itemIndex].Item1;
                                if (++count == compressedData[itemIndex].Item2) {
                                    itemIndex++;
                                    count = 0;
                                }
                            }
                    } finally {
                        this.EndUpdate();
                    }

                    // Returning here keeps the uncompressed patterns from being tried.
                    return;
                }

                //
                // No compression
                //

                // Regex to parse the data and extract the type and the bounds of the grid
                var regex2 = new Regex(@"\s*\[\s*GridFieldInt\s+\(\s*(?<MinX>-?[0-9]+)\s*,\s*(?<MinY>-?[0-9]+)\s*,\s*(?<MaxX>-?[0-9]+)\s*,\s*(?<MaxY>-?[0-9]+)\s*\)\s+(?<Type>[a-zA-Z_][a-zA-Z_0-9]*)\s*\[(?<Data>.*)\]\s*\]\s*");
                match = regex2.Match(value);
                if (match.Success) {
                    // Uncompressed integer form: one trimmed integer per cell, in row order.
                    string[] data = match.Groups["Data"].Value.Split(new[] { ',' }).Select(s => s.Trim()).ToArray();

                    int minX = Int32.Parse(match.Groups["MinX"].Value, CultureInfo.InvariantCulture);
                    int minY = Int32.Parse(match.Groups["MinY"].Value, CultureInfo.InvariantCulture);
                    int maxX = Int32.Parse(match.Groups["MaxX"].Value, CultureInfo.InvariantCulture);
                    int maxY = Int32.Parse(match.Groups["MaxY"].Value, CultureInfo.InvariantCulture);

                    this.BeginUpdate();
                    this.Field.Clear();
                    try {
                        this.Field.Reserve(new GridFieldBounds { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY });
                        for (int j = 0; j <= maxY - minY; j++)
                            for (int i = 0; i <= maxX - minX; i++) {
                                // Cells sit in row order, so the index is i plus j times the row
                                // width: with MinX 0 and MaxX 2, cell i=1, j=2 is entry 7.
                                int intValue = Int32.Parse(data[i + j * (maxX - minX + 1)], CultureInfo.InvariantCulture);
                                // The boxed int is unboxed as T, which throws InvalidCastException
                                // unless T can be unboxed from an int.
                                this.Field[i + minX, j + minY] = (T)(object)intValue;
                            }
                    } finally {
                        this.EndUpdate();
                    }

                    return;
                }

                //
                // No compression & string
                //

                // Regex to parse the data and extract the type and the bounds of the grid
                var regex3 = new Regex(@"\s*\[\s*GridField\s+\(\s*(?<MinX>-?[0-9]+)\s*,\s*(?<MinY>-?[0-9]+)\s*,\s*(?<MaxX>-?[0-9]+)\s*,\s*(?<MaxY>-?[0-9]+)\s*\)\s+(?<Type>[a-zA-Z_][a-zA-Z_0-9]*)\s*\[(?<Data>.*)\]\s*\]\s*");
                match = regex3.Match(value);
                // Uncompressed text form: each cell is parsed with StringConvert; when none of the
                // three patterns matches, the setter leaves the field unchanged.
                if (match.Success) {
                    string[] data = match.Groups["Data"].Value.Split(new[] { ',' }).Select(s => s.Trim()).ToArray();

                    int minX = Int32.Parse(match.Groups["MinX"].Value, CultureInfo.InvariantCulture);
                    int minY = Int32.Parse(match.Groups["MinY"].Value, CultureInfo.InvariantCulture);
                    int maxX = Int32.Parse(match.Groups["MaxX"].Value, CultureInfo.InvariantCulture);
                    int maxY = Int32.Parse(match.Groups["MaxY"].Value, CultureInfo.InvariantCulture);

                    this.BeginUpdate();
                    this.Field.Clear();
                    try {
                        this.Field.Reserve(new GridFieldBounds { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY });
                        for (int j = 0; j <= maxY - minY; j++)
                            for (int i = 0; i <= maxX - minX; i++) {
                                // Starts as default(T) because the parse result is not checked.
                                T result = default(T);
                                StringConvert.TryParseString(data[i + j * (maxX - minX + 1)], ref result);
                                this.Field[i + minX, j + minY] = result;
                            }
                    } finally {
                        this.EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Two BeginUpdate calls forward to the field twice, but the first EndUpdate clears
        /// Updating, so a second EndUpdate is not passed on to the field.
        /// </summary>
        public void BeginUpdate() {
            this.Updating = true;

            this.Field.BeginUpdate();
        }

        public void EndUpdate() {
            // An EndUpdate without a prior BeginUpdate does nothing.
            if (this.Updating) {
                this.Updating = false;

                this.Field.EndUpdate();
            }
        }

        protected void OnRefreshClasses() {
            // Raises ClassesRefreshed only when a handler is attached.
            if (this.ClassesRefreshed != null)
                this.ClassesRefreshed(this, EventArgs.Empty);
        }

        GridField<T> field;
        public GridField<T> Field {
            get {
                return this.field;
            }
        }

        public event EventHandler ClassesRefreshed;

        public bool Updating { get; private set; }
    }
}
