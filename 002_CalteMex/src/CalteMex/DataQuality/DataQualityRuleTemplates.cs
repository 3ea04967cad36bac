/*
 * Builds a fixed catalogue of starter data-quality checks for specimen records. Each check is a
 * DataQualityRuleTemplate holding a title, a category string, a description and a factory lambda.
 * The catalogue is one static array exposed through All, and nothing here evaluates a rule. When
 * invoked, each factory constructs a new DataQualityRule. Its Conditions list holds the tests
 * that, as the descriptions put it, make the rule apply, and its Requirements list holds what is
 * then checked, with fields named by dotted FieldId strings. The five positive-number templates
 * share their shape through PositiveRule, which their factories call only when invoked.
 */
using System;
using System.Collections.Generic;

namespace CalteMex.DataQuality;

/// <summary>
/// Factory methods that return editable <see cref="DataQualityRule"/> instances.
/// Each call is intentionally fresh so edits never mutate an application-level template.
/// </summary>
public static class DataQualityRuleTemplates
{
    /// <summary>
    /// The array is built once, when the class is first used, and All returns its entries in this
    /// order. The new expressions sit inside each lambda body, so every invocation builds its own
    /// rule and its own lists, and two rules from the same template share no Conditions or
    /// Requirements list. To add a check, append another entry. FieldId strings must match the
    /// identifiers used wherever record values are read, because nothing in this class checks them.
    /// </summary>
    private static readonly IReadOnlyList<DataQualityRuleTemplate> Templates = new[]
    {
        new DataQualityRuleTemplate(
            "Formation → Period",
            "Geology",
            "When a selected formation is recorded, require the expected geological period.",
            () => new DataQualityRule
            {
                Name = "Formation → Period",
                Message = "The formation and geological period should be reviewed for consistency.",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The trigger compares Geology.Formation with one specific formation name
                        // using Equals. A record with any other formation, or with none, falls
                        // outside this template. The presence-only version of this check is the
                        // later "Formation → Geological period present" template.
                        FieldId = "Geology.Formation",
                        Operator = DataQualityOperator.Equals,
                        Value = "Nicolet River Formation"
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The requirement pins the period to one literal value instead of only
                        // asking for presence. A record with formation "Nicolet River Formation"
                        // and period "Silurian" meets the condition but fails this requirement.
                        // Severity is left unset, so the rule keeps whatever DataQualityRule
                        // initializes it to.
                        FieldId = "Geology.Period",
                        Operator = DataQualityOperator.Equals,
                        Value = "Ordovician"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Member → Formation",
            "Geology",
            "Require a formation when a member is recorded.",
            () => new DataQualityRule
            {
                Name = "Member requires formation",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Geology.Member", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Geology.Formation", Operator = DataQualityOperator.IsNotEmpty }
                }
            }),

        new DataQualityRuleTemplate(
            "Valid geological age range",
            "Geology",
            "Compare the numeric minimum and maximum geological ages stored in the specimen record.",
            () => new DataQualityRule
            {
                Name = "Geological age range is valid",
                Message = "Minimum geological age should not be greater than maximum geological age.",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Geology.AgeMinimum", Operator = DataQualityOperator.IsNotEmpty },
                    new() { FieldId = "Geology.AgeMaximum", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This compares two fields of the same record. ComparisonSource.Field
                        // points the comparison at CompareFieldId, and Value is left unset. With
                        // minimum 443 and maximum 485, LessThanOrEqual holds. With minimum 490 and
                        // maximum 485, it does not. The two conditions need both ages present, so
                        // a record with only one age is handled by the "Minimum age → Maximum age"
                        // and "Maximum age → Minimum age" templates instead.
                        FieldId = "Geology.AgeMinimum",
                        Operator = DataQualityOperator.LessThanOrEqual,
                        ComparisonSource = DataQualityComparisonSource.Field,
                        CompareFieldId = "Geology.AgeMaximum"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Genus → Family",
            "Taxonomy",
            "Require a family whenever a genus has been assigned.",
            () => new DataQualityRule
            {
                Name = "Genus requires family",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Taxonomy.Genus", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Taxonomy.Family", Operator = DataQualityOperator.IsNotEmpty }
                }
            }),

        new DataQualityRuleTemplate(
            "Active loan → Current location",
            "Location",
            "Require a current location whenever the specimen has an active loan reference.",
            () => new DataQualityRule
            {
                Name = "Active loan requires current location",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Location.ActiveLoanId", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Location.CurrentLocationId", Operator = DataQualityOperator.IsNotEmpty }
                }
            }),

        new DataQualityRuleTemplate(
            "Acquisition date → Collector",
            "Provenance",
            "Require a collector when an acquisition or collection date is recorded.",
            () => new DataQualityRule
            {
                Name = "Dated acquisition requires collector",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Provenance.AcquisitionDate", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Provenance.Collector", Operator = DataQualityOperator.IsNotEmpty }
                }
            }),

        new DataQualityRuleTemplate(
            "Value assessment date → Amount",
            "Administration",
            "Require a monetary amount whenever a value assessment date is recorded.",
            () => new DataQualityRule
            {
                Name = "Value assessment requires amount",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Value.AssessmentDate", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Value.EstimatedAmount", Operator = DataQualityOperator.IsNotEmpty }
                }
            }),

        new DataQualityRuleTemplate(
            "Active loan → Valid loan record",
            "Cross-system / Loan",
            "If a specimen references an active loan, require that the loan exists in the collection loan catalogue and is still Active.",
            () => new DataQualityRule
            {
                Name = "Active loan reference is valid",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Location.ActiveLoanId", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The three requirements compare the loan fields with Equals against the
                        // literals "Yes", "Active" and "Yes". Whatever fills Loan.Exists,
                        // Loan.Status and Loan.ContainsSpecimen must produce exactly these
                        // spellings to pass. RequirementMatch is left unset here, unlike the
                        // site-link template that sets Any, so these requirements are combined by
                        // the rule's own default match mode.
                        FieldId = "Loan.Exists",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    },
                    new()
                    {
                        FieldId = "Loan.Status",
                        Operator = DataQualityOperator.Equals,
                        Value = "Active"
                    },
                    new()
                    {
                        FieldId = "Loan.ContainsSpecimen",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Active loan → Custody details",
            "Cross-system / Loan",
            "Require custody location, responsible person, sent date, and expected return date for an active loan.",
            () => new DataQualityRule
            {
                Name = "Active loan has custody details",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This triggers on the loan's status, not on Location.ActiveLoanId as the
                        // two loan templates above do, so it applies whenever Loan.Status equals
                        // "Active". All four presence requirements sit in one rule under a single
                        // Critical severity.
                        FieldId = "Loan.Status",
                        Operator = DataQualityOperator.Equals,
                        Value = "Active"
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Location.CurrentLocationId", Operator = DataQualityOperator.IsNotEmpty },
                    new() { FieldId = "Loan.ResponsiblePerson", Operator = DataQualityOperator.IsNotEmpty },
                    new() { FieldId = "Loan.SentDate", Operator = DataQualityOperator.IsNotEmpty },
                    new() { FieldId = "Loan.ExpectedReturnDate", Operator = DataQualityOperator.IsNotEmpty }
                }
            }),

        new DataQualityRuleTemplate(
            "Current location → Valid catalogue location",
            "Cross-system / Location",
            "Detect specimen location IDs that no longer exist in the collection location hierarchy.",
            () => new DataQualityRule
            {
                Name = "Current location reference is valid",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Location.CurrentLocationId", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Location.CurrentReferenceStatus is compared with the literal "Valid", so
                        // other status text or an empty value does not equal it. The condition on
                        // Location.CurrentLocationId puts records that have no current location
                        // outside this template.
                        FieldId = "Location.CurrentReferenceStatus",
                        Operator = DataQualityOperator.Equals,
                        Value = "Valid"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Sub-specimen → Existing parent",
            "Cross-system / Structure",
            "Require a valid parent specimen whenever a specimen is linked as a component/sub-specimen.",
            () => new DataQualityRule
            {
                Name = "Sub-specimen parent exists",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Structure.ParentUniqueId", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Three structure templates share this presence trigger on
                        // Structure.ParentUniqueId. This one needs Structure.ParentExists to equal
                        // "Yes". The relationship text and the parent inventory number are checked
                        // by the other two templates.
                        FieldId = "Structure.ParentExists",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Sub-specimen → Relationship description",
            "Cross-system / Structure",
            "Require a relationship description when a specimen has a parent.",
            () => new DataQualityRule
            {
                Name = "Sub-specimen relationship is described",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Structure.ParentUniqueId", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Only presence is required, so any non-empty relationship text passes.
                        // Severity is unset, so a missing description carries the rule's default
                        // level instead of the Critical level set on the parent-exists template
                        // above.
                        FieldId = "Structure.RelationshipToParent",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Measured position → Valid site/section reference",
            "Cross-system / Stratigraphy",
            "Verify that a specimen's measured-section link still resolves to the referenced site, section, formation/member, bed, and horizon.",
            () => new DataQualityRule
            {
                Name = "Measured stratigraphic position resolves",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Stratigraphy.SectionId", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Stratigraphy.ReferenceStatus must equal "Valid". The formation-match and
                        // member-match templates below reuse the same field and literal as a
                        // condition, so they apply only to records whose reference resolves.
                        FieldId = "Stratigraphy.ReferenceStatus",
                        Operator = DataQualityOperator.Equals,
                        Value = "Valid"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Measured position → Formation matches specimen",
            "Cross-system / Stratigraphy",
            "When the measured bed resolves and the specimen has a formation, require both sources to name the same formation.",
            () => new DataQualityRule
            {
                Name = "Measured formation matches specimen formation",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // There are two conditions: the stratigraphic reference is "Valid" and the
                        // specimen has a formation. A record whose section does not resolve falls
                        // outside these conditions and is reported only by the reference-status
                        // template above.
                        FieldId = "Stratigraphy.ReferenceStatus",
                        Operator = DataQualityOperator.Equals,
                        Value = "Valid"
                    },
                    new()
                    {
                        FieldId = "Geology.Formation",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The formation comparison is not done here. The rule reads the answer
                        // from Stratigraphy.FormationMatchesSpecimen, and only the literal "Yes"
                        // passes.
                        FieldId = "Stratigraphy.FormationMatchesSpecimen",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Measured position → Within bed thickness",
            "Cross-system / Stratigraphy",
            "If a numerical position and bed thickness are both available, flag a position outside the measured bed.",
            () => new DataQualityRule
            {
                Name = "Measured position is within bed",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The condition and the requirement test the same field. An empty value
                        // leaves the record outside the rule, while any present value other than
                        // "Yes", such as "No", fails the requirement.
                        FieldId = "Stratigraphy.PositionWithinBed",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Equals "Yes" is the only passing value. The bed thickness and numeric
                        // position named in the description are not read by this rule directly.
                        FieldId = "Stratigraphy.PositionWithinBed",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Inventory exception → Resolution recorded",
            "Cross-system / Inventory (Institutional workflow)",
            "Flag the latest inventory discrepancy when it remains unresolved. This is most useful with Institutional location inventories.",
            () => new DataQualityRule
            {
                Name = "No unresolved inventory exception",
                Severity = DataQualitySeverity.Warning,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The condition and the requirement test the same field against opposite
                        // literals. Whenever the condition holds, the value is "Yes", so it cannot
                        // also equal "No". Every record this template applies to therefore fails,
                        // which makes it a flag for open exceptions rather than a check that can
                        // pass. A value of "No", or an empty one, leaves the record outside the
                        // rule.
                        FieldId = "Inventory.HasOpenException",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This literal must differ from the condition's "Yes" for the template to
                        // report anything. If it matched, every applicable record would pass.
                        FieldId = "Inventory.HasOpenException",
                        Operator = DataQualityOperator.Equals,
                        Value = "No"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Formation → Geological period present",
            "Geology",
            "Require a geological period whenever a formation is recorded, without assuming a formation-to-period mapping.",
            () => new DataQualityRule
            {
                Name = "Formation requires geological period",
                Message = "A formation is recorded but the geological period is empty.",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the presence-only counterpart of the first template: any
                        // non-empty formation triggers it, with no expected period value. A record
                        // with formation "Nicolet River Formation" and an empty period fails both
                        // templates.
                        FieldId = "Geology.Formation",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Only presence of Geology.Period is checked, so any non-empty period text
                        // passes here, whatever formation is recorded.
                        FieldId = "Geology.Period",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Stage → Epoch",
            "Geology",
            "Require an epoch whenever a geological stage is recorded.",
            () => new DataQualityRule
            {
                Name = "Stage requires epoch",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This starts the chronostratigraphic chain Stage → Epoch → Period → Era,
                        // built as separate Information-severity templates. Each link applies only
                        // when its lower unit is present. A record with a stage and nothing above
                        // it is reported by this template alone, because Epoch → Period does not
                        // apply while the epoch is empty.
                        FieldId = "Geology.Stage",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The required field here is the condition field of the next template,
                        // which is what chains the links together.
                        FieldId = "Geology.Epoch",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Epoch → Period",
            "Geology",
            "Require a period whenever a geological epoch is recorded.",
            () => new DataQualityRule
            {
                Name = "Epoch requires period",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Once an epoch is filled in, this link applies. It overlaps with
                        // "Formation → Geological period present": a record with a formation and
                        // an epoch but no period fails the requirement of both.
                        FieldId = "Geology.Epoch",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Geology.Period",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Period → Era",
            "Geology",
            "Require an era whenever a geological period is recorded.",
            () => new DataQualityRule
            {
                Name = "Period requires era",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the last geological link. After the period is filled in, it
                        // applies and asks for the era, so a record can be completed one level at
                        // a time.
                        FieldId = "Geology.Period",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Geology.Era",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Minimum age → Maximum age",
            "Geology",
            "Require the other endpoint when a minimum numerical geological age is entered.",
            () => new DataQualityRule
            {
                Name = "Minimum age requires maximum age",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is paired with the next template in mirror form: whichever age
                        // endpoint is present calls for the other. With minimum 443 and an empty
                        // maximum, this template fails, and the range template does not apply
                        // because its conditions need both fields.
                        FieldId = "Geology.AgeMinimum",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Geology.AgeMaximum",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Maximum age → Minimum age",
            "Geology",
            "Require the other endpoint when a maximum numerical geological age is entered.",
            () => new DataQualityRule
            {
                Name = "Maximum age requires minimum age",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This mirrors the previous template. With both ages present, both
                        // presence templates pass, and only the ordering check in the range
                        // template remains.
                        FieldId = "Geology.AgeMaximum",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Geology.AgeMinimum",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Species → Genus",
            "Taxonomy",
            "Require a genus whenever a species epithet is recorded.",
            () => new DataQualityRule
            {
                Name = "Species requires genus",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This starts the taxonomic chain Species → Genus → Family → Order → Class
                        // → Phylum → Kingdom. "Genus → Family" sits earlier in the array, so the
                        // chain is not contiguous in All. Species → Genus and Genus → Family leave
                        // Severity unset, while the upper links set Information.
                        FieldId = "Taxonomy.Species",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // With a species filled and the genus empty, this template fails, while
                        // Genus → Family does not apply because its condition needs a genus.
                        FieldId = "Taxonomy.Genus",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Family → Order",
            "Taxonomy",
            "Require an order whenever a family is recorded.",
            () => new DataQualityRule
            {
                Name = "Family requires order",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // From this link upward, Severity is set explicitly to Information, so
                        // gaps higher in the taxonomy carry a lower level than a missing genus or
                        // family.
                        FieldId = "Taxonomy.Family",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Taxonomy.Order",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Order → Class",
            "Taxonomy",
            "Require a class whenever an order is recorded.",
            () => new DataQualityRule
            {
                Name = "Order requires class",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Same pattern one rank up: a present order calls for a class.
                        FieldId = "Taxonomy.Order",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Taxonomy.Class",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Class → Phylum",
            "Taxonomy",
            "Require a phylum whenever a class is recorded.",
            () => new DataQualityRule
            {
                Name = "Class requires phylum",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // A present class calls for a phylum. A record filled down to class, with
                        // phylum and kingdom empty, fails here, and Phylum → Kingdom stays outside
                        // its condition.
                        FieldId = "Taxonomy.Class",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Taxonomy.Phylum",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Phylum → Kingdom",
            "Taxonomy",
            "Require a kingdom whenever a phylum is recorded.",
            () => new DataQualityRule
            {
                Name = "Phylum requires kingdom",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the top of the taxonomic chain, and no template asks for
                        // anything above the kingdom.
                        FieldId = "Taxonomy.Phylum",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Taxonomy.Kingdom",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Locality → Country",
            "Provenance",
            "Recommend a country whenever a locality is recorded.",
            () => new DataQualityRule
            {
                Name = "Locality should include country",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Together with "Site code → Locality" below, this forms a provenance
                        // chain SiteCode → Locality → Country at Information level. A record with
                        // only a site code fails the site-code template, while this one does not
                        // apply until a locality is entered.
                        FieldId = "Provenance.Locality",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Provenance.Country",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Site code → Locality",
            "Provenance",
            "Recommend a locality whenever a site code is recorded.",
            () => new DataQualityRule
            {
                Name = "Site code should include locality",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // With a site code present and an empty locality, the requirement below
                        // fails.
                        FieldId = "Provenance.SiteCode",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Provenance.Locality",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Collector → Collection date",
            "Provenance",
            "Recommend a collection/acquisition date whenever a collector is recorded.",
            () => new DataQualityRule
            {
                Name = "Collector should include collection date",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the reverse of the earlier "Acquisition date → Collector"
                        // template. Together they expect the two fields to be filled together, but
                        // this direction is marked Information while the earlier one keeps the
                        // default severity.
                        FieldId = "Provenance.Collector",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        FieldId = "Provenance.AcquisitionDate",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Home location → Valid catalogue location",
            "Cross-system / Location",
            "Detect home-location IDs that no longer exist or point to an inactive collection location.",
            () => new DataQualityRule
            {
                Name = "Home location reference is valid",
                Severity = DataQualitySeverity.Warning,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This checks the home location the same way the current-location template
                        // checks the current one, but at Warning severity rather than Critical.
                        // Records without a home location ID fall outside it.
                        FieldId = "Location.HomeLocationId",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Only the literal "Valid" passes, and the description covers both IDs
                        // that no longer exist and IDs that point to an inactive location. How
                        // Location.HomeReferenceStatus is filled is not set here.
                        FieldId = "Location.HomeReferenceStatus",
                        Operator = DataQualityOperator.Equals,
                        Value = "Valid"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Active loan → Destination",
            "Cross-system / Loan",
            "Require a destination when a referenced loan is active.",
            () => new DataQualityRule
            {
                Name = "Active loan has destination",
                Severity = DataQualitySeverity.Critical,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This has the same trigger as the custody-details template, but the
                        // destination is checked in its own rule rather than as a fifth
                        // requirement there.
                        FieldId = "Loan.Status",
                        Operator = DataQualityOperator.Equals,
                        Value = "Active"
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Presence only: any non-empty destination text passes, whether or not it
                        // matches the current location. That match is checked by the "Destination
                        // matches current location" template below.
                        FieldId = "Loan.Destination",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Loan sent date → Expected return date",
            "Cross-system / Loan",
            "When both dates are present, require the sent date to be on or before the expected return date.",
            () => new DataQualityRule
            {
                Name = "Loan dates are in chronological order",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Loan.SentDate", Operator = DataQualityOperator.IsNotEmpty },
                    new() { FieldId = "Loan.ExpectedReturnDate", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Here SentDate is the left-hand field and ExpectedReturnDate the compared
                        // one. With OnOrBefore, a sent date equal to the expected return date
                        // passes, and a sent date later than it fails. The conditions make sure
                        // both dates are present before the comparison applies.
                        FieldId = "Loan.SentDate",
                        Operator = DataQualityOperator.OnOrBefore,
                        ComparisonSource = DataQualityComparisonSource.Field,
                        CompareFieldId = "Loan.ExpectedReturnDate"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Returned loan → Return date after sent date",
            "Cross-system / Loan",
            "When a loan has both sent and returned dates, require the returned date to be on or after the sent date.",
            () => new DataQualityRule
            {
                Name = "Returned loan date is valid",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Loan.SentDate", Operator = DataQualityOperator.IsNotEmpty },
                    new() { FieldId = "Loan.ReturnedDate", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The sides are swapped relative to the previous template: ReturnedDate is
                        // the left-hand field and SentDate the compared one, with OnOrAfter. Both
                        // templates state the same earlier-or-equal order from different sides,
                        // and equal dates pass.
                        FieldId = "Loan.ReturnedDate",
                        Operator = DataQualityOperator.OnOrAfter,
                        ComparisonSource = DataQualityComparisonSource.Field,
                        CompareFieldId = "Loan.SentDate"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Active loan → Destination matches current location",
            "Cross-system / Loan",
            "Check that the active loan destination location is the specimen's current location.",
            () => new DataQualityRule
            {
                Name = "Loan destination matches current location",
                Severity = DataQualitySeverity.Warning,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // There are two conditions: status "Active" and a current location
                        // present. A record with an active loan but no current location falls
                        // outside this template, and the custody-details template's requirements
                        // cover that field.
                        FieldId = "Loan.Status",
                        Operator = DataQualityOperator.Equals,
                        Value = "Active"
                    },
                    new()
                    {
                        FieldId = "Location.CurrentLocationId",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The match is read from Loan.DestinationMatchesCurrentLocation against
                        // the literal "Yes". Severity is Warning here, while the other active-loan
                        // templates are Critical.
                        FieldId = "Loan.DestinationMatchesCurrentLocation",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Sub-specimen → Parent inventory number resolves",
            "Cross-system / Structure",
            "Require the referenced parent specimen to resolve to an inventory number.",
            () => new DataQualityRule
            {
                Name = "Sub-specimen parent inventory number resolves",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the third template keyed on Structure.ParentUniqueId. A record
                        // with a parent ID is checked by all three structure templates, each with
                        // its own requirement and severity.
                        FieldId = "Structure.ParentUniqueId",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Presence only: any non-empty parent inventory number passes.
                        FieldId = "Structure.ParentInventoryNumber",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Measured section → Site link present",
            "Cross-system / Stratigraphy",
            "Require either a site record ID or a site-relative path whenever a section is linked.",
            () => new DataQualityRule
            {
                Name = "Measured section has site link",
                RequirementMatch = DataQualityMatchMode.Any,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the only template in the list that sets RequirementMatch. With
                        // Any, either of the two site fields is enough. A record with an empty
                        // SiteRecordId but a filled SiteRelativePath passes, and one with both
                        // empty fails.
                        FieldId = "Stratigraphy.SectionId",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The two alternatives are listed as separate requirements. Adding another
                        // entry here would give one more alternative under Any, not an extra
                        // obligation.
                        FieldId = "Stratigraphy.SiteRecordId",
                        Operator = DataQualityOperator.IsNotEmpty
                    },
                    new()
                    {
                        FieldId = "Stratigraphy.SiteRelativePath",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Measured member → Member matches specimen",
            "Cross-system / Stratigraphy",
            "When the measured section resolves and the specimen has a member, require the resolved member to match.",
            () => new DataQualityRule
            {
                Name = "Measured member matches specimen member",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the member counterpart of the formation-match template, with the
                        // same gate on Stratigraphy.ReferenceStatus equal to "Valid", so an
                        // unresolved section is left to the reference-status template.
                        FieldId = "Stratigraphy.ReferenceStatus",
                        Operator = DataQualityOperator.Equals,
                        Value = "Valid"
                    },
                    new()
                    {
                        FieldId = "Geology.Member",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // The member comparison comes from Stratigraphy.MemberMatchesSpecimen, and
                        // only the literal "Yes" passes.
                        FieldId = "Stratigraphy.MemberMatchesSpecimen",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Measured bed position → Bed ID",
            "Cross-system / Stratigraphy",
            "Require a bed identifier whenever a numerical position above the bed base is recorded.",
            () => new DataQualityRule
            {
                Name = "Measured position requires bed ID",
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // A numeric position above the bed base calls for a bed identifier. Unlike
                        // the PositionWithinBed template, this does not judge the position value
                        // itself, only that a bed is named.
                        FieldId = "Stratigraphy.PositionAboveBedBase",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Presence only: any non-empty bed identifier passes.
                        FieldId = "Stratigraphy.BedId",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Inventory history → Verification date",
            "Cross-system / Inventory",
            "Require a latest verification date when inventory history exists for a specimen.",
            () => new DataQualityRule
            {
                Name = "Inventory history has verification date",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Inventory.HasHistory is compared with the literal "Yes". Any other
                        // value, including an empty one, leaves the record outside this template.
                        FieldId = "Inventory.HasHistory",
                        Operator = DataQualityOperator.Equals,
                        Value = "Yes"
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Presence only: any non-empty last-verified value passes, whatever its
                        // age.
                        FieldId = "Inventory.LastVerifiedAt",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Value amount → Assessment date",
            "Administration",
            "Require an assessment date whenever an estimated monetary value is recorded.",
            () => new DataQualityRule
            {
                Name = "Estimated value requires assessment date",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // This is the reverse of "Value assessment date → Amount". That template
                        // keeps the default severity, while this one is marked Information.
                        FieldId = "Value.EstimatedAmount",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new()
                    {
                        // Presence only, so an assessment date of any value satisfies this
                        // template.
                        FieldId = "Value.AssessmentDate",
                        Operator = DataQualityOperator.IsNotEmpty
                    }
                }
            }),

        new DataQualityRuleTemplate(
            "Matrix width → Positive value",
            "Physical",
            "Flag zero or negative matrix width values when a width is recorded.",
            () => PositiveRule("Matrix width is positive", "Physical.MatrixWidth")),

        new DataQualityRuleTemplate(
            "Matrix length → Positive value",
            "Physical",
            "Flag zero or negative matrix length values when a length is recorded.",
            () => PositiveRule("Matrix length is positive", "Physical.MatrixLength")),

        new DataQualityRuleTemplate(
            "Matrix thickness → Positive value",
            "Physical",
            "Flag zero or negative matrix thickness values when a thickness is recorded.",
            () => PositiveRule("Matrix thickness is positive", "Physical.MatrixThickness")),

        new DataQualityRuleTemplate(
            "Matrix weight → Positive value",
            "Physical",
            "Flag zero or negative matrix weight values when a weight is recorded.",
            () => PositiveRule("Matrix weight is positive", "Physical.MatrixWeight")),

        new DataQualityRuleTemplate(
            "Transport weight → Positive value",
            "Physical",
            "Flag zero or negative transport weight values when a weight is recorded.",
            () => PositiveRule("Transport weight is positive", "Physical.TransportWeightKg")),

        new DataQualityRuleTemplate(
            "Specimen → Primary image",
            "Images",
            "Recommend a primary image for catalogued specimens.",
            () => new DataQualityRule
            {
                Name = "Catalogued specimen should have a primary image",
                Severity = DataQualitySeverity.Information,
                Conditions = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Record.InventoryNumber", Operator = DataQualityOperator.IsNotEmpty }
                },
                Requirements = new List<DataQualityRuleCondition>
                {
                    new() { FieldId = "Assets.PrimaryImageReference", Operator = DataQualityOperator.IsNotEmpty }
                }
            })
    };

    /// <summary>
    /// Builds a two-part rule for a numeric field: a presence condition plus a greater-than-zero
    /// requirement on the same FieldId, which is the name passed in. Severity and Message are not
    /// set, so both keep DataQualityRule's defaults. The five Physical factories call this at
    /// invocation time, so each call returns a new rule with its own lists, just like the inline
    /// templates.
    /// </summary>
    private static DataQualityRule PositiveRule(string name, string fieldId) => new()
    {
        Name = name,
        Conditions = new List<DataQualityRuleCondition>
        {
            new() { FieldId = fieldId, Operator = DataQualityOperator.IsNotEmpty }
        },
        Requirements = new List<DataQualityRuleCondition>
        {
            new()
            {
                // Value is the string "0" compared with GreaterThan. "12.5" passes, while "0" and
                // "-3" fail. An empty field is outside the presence condition and is not checked.
                // The same threshold serves every caller, including Physical.TransportWeightKg,
                // whatever unit each field holds.
                FieldId = fieldId,
                Operator = DataQualityOperator.GreaterThan,
                Value = "0"
            }
        }
    };

    /// <summary>
    /// Returns the one static array on every call, so callers share the same template objects.
    /// Editable, independent rules come from invoking each template's factory, not from this list.
    /// </summary>
    public static IReadOnlyList<DataQualityRuleTemplate> All => Templates;
}
