/*
 * Drags an UnderlayReference on screen while the user places it, one value per drag. The caller
 * sets PromptType to pick what Sampler asks for: insertion point, scale or rotation. It is
 * InsertionPoint until set, so it must be set before each drag. Sampler stores each answer in the
 * jig's properties, and Update copies all of them onto the entity, with a normal taken from the
 * current UCS axes. Pressing Enter at the scale or rotation prompt applies the default given to
 * the constructor, and a keyword at the scale prompt runs PromptUnits, which rewrites the
 * drawing's INSUNITS.
 */
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Underlay
{
    /// <summary>
    /// Chooses which input the next Sampler call acquires; the default value is InsertionPoint.
    /// </summary>
    enum PromptTypeOptions
    {
        InsertionPoint,
        ScaleFactor,
        RotationFactor
    }
    /// <summary>
    /// The dragged entity is the UnderlayReference handed to the constructor; this class never adds
    /// it to a database.
    /// </summary>
    class UnderlayAttachJig : EntityJig
    {
        // Underlay attribute properties
        private Scale3d m_scaleFactor         = new Scale3d(1.0);
        /// <summary>
        /// Update places the underlay here until Sampler records a picked point.
        /// </summary>
        private Point3d m_insertionPt         = Point3d.Origin;
        /// <summary>
        /// Holds the angle from AcquireAngle and starts at zero, so the first preview is unrotated.
        /// </summary>
        private double m_rotationFactor;

        // Information for the Jig
        private PromptTypeOptions m_prompt;
        /// <summary>
        /// Used both as the default shown at the rotation prompt and as the value applied when the
        /// user presses Enter there.
        /// </summary>
        double m_defaultRotation;
        /// <summary>
        /// Only its X value is shown as the scale prompt's default, but the whole Scale3d is
        /// applied on Enter, so a non-uniform default survives.
        /// </summary>
        Scale3d m_defaultScale;
        double m_conversionFactor;

        // Constructors
        public UnderlayAttachJig(UnderlayReference underlay,
                                 Scale3d defaultScale,
                                 double defaultRotation)
            : base(underlay)
        {
            // The underlay given to the base becomes Entity, which Update casts back to
            // UnderlayReference.
            m_defaultScale      = defaultScale;
            m_defaultRotation   = defaultRotation;
           
        }

        // Class properties
        public double UnitsConversionFactor
        {
            get { return this.m_conversionFactor; }
            set { this.m_conversionFactor = value; }
        }

        public Scale3d DefaultScale
        {
            get { return this.m_defaultScale; }
            set { this.m_defaultScale = value; }
        }

        /// <summary>
        /// Set by the caller before each drag; Sampler reads it on every call to decide which
        /// prompt to issue.
        /// </summary>
        public PromptTypeOptions PromptType
        {
            get { return this.m_prompt; }
            set { this.m_prompt = value; }
        }

        /// <summary>
        /// Also serves as the base point for the scale and rotation rubber bands, so it should be
        /// acquired first.
        /// </summary>
        public Point3d InsertionPoint
        {
            get { return m_insertionPt; }
            set { m_insertionPt = value; }
        }

        /// <summary>
        /// Starts as a uniform 1.0. Update declines to apply any value whose X is below 1e-10.
        /// </summary>
        public Scale3d ScaleFactor
        {
            get { return m_scaleFactor; }
            set { m_scaleFactor = value; }
        }

        public double RotationFactor
        {
            get { return m_rotationFactor; }
            set { m_rotationFactor = value; }
        }

        // internal methods/functions

        // prompts user for a measurement unit
        // for the application
        private void PromptUnits()
        {
            // Runs from inside the scale prompt of Sampler, using the active document's editor and
            // database.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // The capital letters in each keyword are the part the user may type as a shortcut.
            // For example, "MILe" is chosen by "mil", which sets it apart from "MM" and "Meter".
            PromptKeywordOptions pko = new PromptKeywordOptions(
                "\n" + LocalResources.GetString("IDS_UNITSPROMPT"),
                "MM " +
                "Centimeter " +
                "Meter " +
                "Kilometer " +
                "Inch " +
                "Foot " +
                "Yard " +
                "MILe " +
                "Unitless");


            Database db = Application.DocumentManager.MdiActiveDocument.Database;

            // Makes the current INSUNITS the default keyword, so pressing Enter keeps it. Any unit
            // not listed, such as decimeters, shows Inch as the default.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters:
                    pko.Keywords.Default = "MM";
                    break;
                
                case UnitsValue.Centimeters:
                    pko.Keywords.Default = "Centimeter";
                    break;

                case UnitsValue.Meters:
                    pko.Keywords.Default = "Meter";
                    break;

                case UnitsValue.Kilometers:
                    pko.Keywords.Default = "Kilometer";
                    break;

                case UnitsValue.Inches:
                    pko.Keywords.Default = "Inch";
                    break;

                case UnitsValue.Feet:
                    pko.Keywords.Default = "Foot";
                    break;

                case UnitsValue.Yards:
                    pko.Keywords.Default = "Yard";
                    break;

                case UnitsValue.Miles:
                    pko.Keywords.Default = "MILe";
                    break;

                case UnitsValue.Undefined:
                    pko.Keywords.Default = "Unitless";
                    break;

                default:
                    pko.Keywords.Default = "Inch";
                    break;
            }

            
            // The answer is applied only on OK. A cancel leaves INSUNITS unchanged.
            PromptResult pr = ed.GetKeywords(pko);

            if (pr.Status == PromptStatus.OK)
            {
                // These strings must match the keyword list exactly; adding a unit means editing
                // the list, the default switch and this switch together.
                switch (pr.StringResult)
                {
                    case "MM":
                        db.Insunits = UnitsValue.Millimeters;
                        break;
                    case "Centimeter":
                        db.Insunits = UnitsValue.Centimeters;
                        break;

                    case "Meter":
                        db.Insunits = UnitsValue.Meters;
                        break;

                    case "Kilometer":
                        db.Insunits = UnitsValue.Kilometers;
                        break;

                    case "Inch":
                        db.Insunits = UnitsValue.Inches;
                        break;

                    case "Foot":
                        db.Insunits = UnitsValue.Feet;
                        break;

                    case "Yard":
                        db.Insunits = UnitsValue.Yards;
                        break;

                    case "MILe":
                        db.Insunits = UnitsValue.Miles;
                        break;

                    case "Unitless":
                        db.Insunits = UnitsValue.Undefined;
                        break;
                }
            }
            return;
        }

        // The jig's cycle function. This function is used by the EntityJig
        // object to update the DBObject. The jig loops this for every time the
        // user is prompted for a response. If the user cancels the jig, the
        // entity is not updated.
        protected override bool Update()
        {
            // Prevent an error with the scale.
            if( ScaleFactor.X < 1e-10)
                return false;

            // Get the Z direction to areate the Normal vector
            Database db     = Application.DocumentManager.MdiActiveDocument.Database;
            // The cross product of the UCS X and Y axes is the UCS Z axis. For example, world axes
            // (1,0,0) × (0,1,0) give (0,0,1), so the underlay lies flat in the current UCS.
            Vector3d udir   = db.Ucsxdir;
            Vector3d vdir   = db.Ucsydir;

            // The cast holds because Entity is the UnderlayReference passed to the constructor.
            UnderlayReference underlay = (UnderlayReference) Entity;

            // Set the underlayReference values
            underlay.Normal         = udir.CrossProduct( vdir );
            // All three values are rewritten on every update, so the preview always shows the
            // latest answer from whichever prompt ran last.
            underlay.Rotation       = this.RotationFactor;
            underlay.ScaleFactors   = this.ScaleFactor;
            underlay.Position       = this.InsertionPoint;

            // Returning true tells the jig the entity changed and should be redrawn.
            return true;
        }

        // The Sampler object to control the user interaction to the Jig.
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Each branch writes only its own property; the others keep the values from earlier
            // drags.
            switch (m_prompt)
            {
                case PromptTypeOptions.InsertionPoint:
                    {
                        // prompt for insertion point in WCS, start with the previous picked point
                        JigPromptPointOptions opts = new JigPromptPointOptions(
                            "\n" + LocalResources.GetString("IDS_SPECIFYINSERTION"));
                        // accept 3d coordinates and a null response
                        opts.UserInputControls |= UserInputControls.NullResponseAccepted
                                            | UserInputControls.Accept3dCoordinates
                                            | UserInputControls.AnyBlankTerminatesInput;
                         
                        // Called repeatedly as the cursor moves. Each OK result moves
                        // InsertionPoint, so Update redraws the underlay under the cursor.
                        PromptPointResult res = prompts.AcquirePoint(opts);


                        // An empty or blank response leaves the previous insertion point in place.
                        if ( res.Status== PromptStatus.OK)
                        {
                            InsertionPoint = res.Value;
                        }
                        break;
                    }
                case PromptTypeOptions.ScaleFactor:
                    {
                        // prompt for scale factor, start with the current one
                        JigPromptDistanceOptions opts = new JigPromptDistanceOptions(
                            "\n" + LocalResources.GetString("IDS_SPECIFYSCALE"), "UNITS");
                        // With the base point at the insertion point, the distance from there to
                        // the cursor becomes the scale. For example, a cursor 2.5 units away gives
                        // a uniform Scale3d(2.5).
                        opts.Cursor = CursorType.RubberBand; // line from base point
                        opts.BasePoint = InsertionPoint;
                        opts.UseBasePoint = true;
                        // Only the X value can be shown here, since the prompt takes a single
                        // distance.
                        opts.DefaultValue = m_defaultScale.X;
                        // disable negative and zero input
                        opts.UserInputControls |= ( UserInputControls.GovernedByOrthoMode |
                                                 UserInputControls.NullResponseAccepted |
                                                 UserInputControls.NoNegativeResponseAccepted |
                                                 UserInputControls.NoZeroResponseAccepted |
                                                 UserInputControls.AnyBlankTerminatesInput);
                        // The input controls reject negative and zero distances, which keeps typed
                        // values clear of the near-zero check in Update.
                        PromptDoubleResult res = prompts.AcquireDistance(opts);
                        
                        if (res.Status == PromptStatus.OK)
                        {
                            // A typed or picked distance always yields a uniform scale on all
                            // three axes.
                            ScaleFactor = new Scale3d(res.Value);
                        }
                        else if(res.Status == PromptStatus.None)
                        {
                            // None means the user pressed Enter, so the full default Scale3d from
                            // the constructor is restored.
                            ScaleFactor = m_defaultScale;
                        }
                        // new units command
                        else if (res.Status == PromptStatus.Keyword)
                        {
                            // Choosing the units keyword leaves ScaleFactor unchanged and only
                            // updates INSUNITS.
                            PromptUnits();
                        }
                        break;
                    }
                case PromptTypeOptions.RotationFactor:
                    {
                        // prompt for rotation angle, start with the current one
                        JigPromptAngleOptions opts = new JigPromptAngleOptions(
                            "\n" + LocalResources.GetString("IDS_SPECIFYROT"));
                        // The angle is measured around the insertion point, so rotation should be
                        // acquired after the point is set.
                        opts.BasePoint = InsertionPoint;
                        opts.Cursor = CursorType.RubberBand;
                        opts.UseBasePoint = true;
                        opts.DefaultValue = m_defaultRotation;
                        // Ortho governed, null response accepted
                        opts.UserInputControls |= (UserInputControls.GovernedByOrthoMode)
                                                | UserInputControls.NullResponseAccepted;
                        // The result is the angle from the base point to the cursor, stored as-is
                        // in RotationFactor.
                        PromptDoubleResult res = prompts.AcquireAngle(opts);
                        if (res.Status == PromptStatus.OK)
                        {
                            RotationFactor = res.Value;
                        }
                        else if (res.Status == PromptStatus.None)
                        {
                            // Enter restores the default rotation given to the constructor.
                            RotationFactor = m_defaultRotation;
                        }
                        break;
                    }
            }
            // Indicate that the input was acceptable to the sampler
            return SamplerStatus.OK;
        }
    }
}
