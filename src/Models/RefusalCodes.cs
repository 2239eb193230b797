namespace Dralelor.RevitPlugin.Models
{
    // Refusal code registry. Do NOT "tidy" these values or reformat the
    // literals.
    public static class RefusalCodes
    {
        // === design locks

        public const string PrincipalMismatch = "principal_mismatch";
        /// <summary>
        /// Each value is its constant's name in lower snake case; keep that pattern. A changed
        /// literal needs calling assemblies rebuilt. read_only is not tied to WriteMode.ReadOnly,
        /// so renaming the enum member leaves this string unchanged.
        /// </summary>
        public const string ReadOnly = "read_only";
        public const string Declined = "declined";
        public const string ConfirmExpired = "confirm_expired";
        public const string FrameTooLarge = "frame_too_large";
        public const string FootprintRowUnnamed = "footprint_row_unnamed";

        // === pairing / readiness gates

        public const string NotPaired = "not_paired";
        public const string AgentOff = "agent_off";
        public const string UnknownAction = "unknown_action";
        /// <summary>
        /// no_active_project_pairing differs from not_paired above; a check for one code does not
        /// catch the other.
        /// </summary>
        public const string NoActiveProjectPairing = "no_active_project_pairing";
        public const string HostSyncIdShared = "host_sync_id_shared";
        public const string PlanStale = "plan_stale";

        // === host stamp / ownership

        public const string HostStampsInvalid = "host_stamps_invalid";
        public const string OwnerHostMismatch = "owner_host_mismatch";

        // === place: create-or-replace refusals

        public const string ReplaceNotOurs = "replace_not_ours";

        // === regen preflight + design-plan conflicts

        public const string SyncIdExists = "sync_id_exists";
        /// <summary>
        /// sync_id_exists differs from host_sync_id_shared above and from duplicate_sync_id in
        /// BatchFailureCodes; code matching one misses the others.
        /// </summary>
        public const string PathExists = "path_exists";
        public const string ParameterExists = "parameter_exists";
        /// <summary>
        /// Both shared-parameter codes start with shared_param, not the parameter_ used by
        /// parameter_exists.
        /// </summary>
        public const string SharedParamUnknown = "shared_param_unknown";
        public const string DocumentChanged = "document_changed";
        public const string SharedParamNameMismatch = "shared_param_name_mismatch";

        // === argument validation

        public const string ArgumentNotAllowed = "argument_not_allowed";
        public const string ArgumentShape = "argument_shape";
        public const string FaceUnresolved = "face_unresolved";
        public const string FamilyPlacementUnsupported = "family_placement_unsupported";
        public const string HostUnsupported = "host_unsupported";

        // === wall continuation

        public const string PathNotContinuous = "path_not_continuous";
        public const string ReferencePlaneNotFound = "reference_plane_not_found";

        // === project write verbs

        public const string NameInvalid = "name_invalid";
        public const string TemplateNotFound = "template_not_found";
        public const string PathNotManaged = "path_not_managed";
        public const string PathNotFound = "path_not_found";
        public const string EditNotPersisted = "edit_not_persisted";
        public const string WorksharedCentral = "workshared_central";

        // === capabilities
        public const string TargetDocumentNotOpen = "target_document_not_open";
        /// <summary>
        /// The three target_document_ codes share a prefix; a caller grouping by prefix sees all of
        /// them.
        /// </summary>
        public const string TargetDocumentAmbiguous = "target_document_ambiguous";
        public const string TargetDocumentNotActive = "target_document_not_active";
        public const string ParameterTypeUnknown = "parameter_type_unknown";

        // === verb-specific refusals
        public const string RevitNotReady = "revit_not_ready";
        /// <summary>
        /// host_unresolved differs from host_unsupported and from BatchFailureCodes.HostNotFound.
        /// </summary>
        public const string HostUnresolved = "host_unresolved";
        public const string ArtifactUploadFailed = "artifact_upload_failed";
        public const string StaleListing = "stale_listing";
        public const string ScopeMismatch = "scope_mismatch";
        public const string RadiusInvalid = "radius_invalid";
        public const string ShaftLevelsInverted = "shaft_levels_inverted";
        public const string NameAmbiguous = "name_ambiguous";
        public const string ScheduleFieldExists = "schedule_field_exists";
        public const string ViewNotFound = "view_not_found";
        public const string WallDzMoveRefused = "wall_dz_move_refused";
        public const string CategoryUnknown = "category_unknown";
        /// <summary>
        /// Every split refusal starts with split_; keep that prefix so they can be grouped by it.
        /// </summary>
        public const string SplitPointOffWall = "split_point_off_wall";
        public const string SplitPointOffThrough = "split_point_off_through";
        public const string SplitThroughOpening = "split_through_opening";
        public const string SplitHostHasParts = "split_host_has_parts";
        public const string SplitHostHasEmbedded = "split_host_has_embedded";
        public const string SplitWallNotFound = "split_wall_not_found";
        public const string SplitWallNotStraight = "split_wall_not_straight";
        public const string SplitSameWall = "split_same_wall";
        public const string SplitFarEndMoved = "split_far_end_moved";
        public const string SplitWallInGroup = "split_wall_in_group";
        public const string SplitWallPinned = "split_wall_pinned";
        public const string SplitWallInDesignOption = "split_wall_in_design_option";
        public const string SplitWallNotEditable = "split_wall_not_editable";
        public const string SplitWallKindUnsupported = "split_wall_kind_unsupported";
        public const string FamilyUnreadable = "family_unreadable";
        public const string UnitUnknown = "unit_unknown";
        public const string UnitSpecMismatch = "unit_spec_mismatch";
        /// <summary>
        /// param_unresolved is not BatchFailureCodes.ParameterNotFound; the two strings differ.
        /// </summary>
        public const string ParamUnresolved = "param_unresolved";
        public const string OwnedUnconfirmed = "owned_unconfirmed";
        public const string OwnedForeign = "owned_foreign";
        public const string KindInvalid = "kind_invalid";
        public const string LevelNotFound = "level_not_found";
        /// <summary>
        /// Lookup codes come in pairs, not found or missing plus ambiguous, for area schemes,
        /// system, curve, wire and text types, fabrication services and buttons, and revisions; add
        /// both when adding a lookup.
        /// </summary>
        public const string AreaSchemeNotFound = "area_scheme_not_found";
        public const string AreaSchemeAmbiguous = "area_scheme_ambiguous";
        public const string AreaPlanViewMissing = "area_plan_view_missing";
        /// <summary>
        /// zero_length and line_zero_length below are distinct strings; keep both.
        /// </summary>
        public const string ZeroLength = "zero_length";
        public const string TooShort = "too_short";
        public const string SystemTypeMissing = "system_type_missing";
        public const string SystemTypeAmbiguous = "system_type_ambiguous";
        public const string CurveTypeMissing = "curve_type_missing";
        public const string CurveTypeAmbiguous = "curve_type_ambiguous";
        public const string SizeParamMissing = "size_param_missing";
        public const string WiringTypeInvalid = "wiring_type_invalid";
        public const string TooFewPoints = "too_few_points";
        public const string PointsCoincident = "points_coincident";
        public const string ViewNotPlan = "view_not_plan";
        public const string WireTypeMissing = "wire_type_missing";
        public const string WireTypeAmbiguous = "wire_type_ambiguous";
        public const string ConnectorNotFound = "connector_not_found";
        public const string ConnectorNotElectrical = "connector_not_electrical";
        public const string FittingInvalid = "fitting_invalid";
        public const string ConnectorCountWrong = "connector_count_wrong";
        public const string TrunkMissing = "trunk_missing";
        public const string ConnectorAlreadyConnected = "connector_already_connected";
        public const string ConnectorDomainMismatch = "connector_domain_mismatch";
        public const string ConnectorsSameElement = "connectors_same_element";
        public const string OwnerNotDuctOrPipe = "owner_not_duct_or_pipe";
        public const string TrunkNotDuctOrPipe = "trunk_not_duct_or_pipe";
        public const string FittingFailed = "fitting_failed";
        /// <summary>
        /// All fabrication codes share the fabrication_ prefix; keep it for new ones.
        /// </summary>
        public const string FabricationConfigurationMissing = "fabrication_configuration_missing";
        public const string FabricationServiceNotLoaded = "fabrication_service_not_loaded";
        public const string FabricationServiceAmbiguous = "fabrication_service_ambiguous";
        public const string FabricationButtonNotFound = "fabrication_button_not_found";
        public const string FabricationButtonAmbiguous = "fabrication_button_ambiguous";
        public const string FabricationConditionInvalid = "fabrication_condition_invalid";
        public const string FabricationSizeInvalid = "fabrication_size_invalid";
        public const string TextEmpty = "text_empty";
        public const string TextTypeNotFound = "text_type_not_found";
        public const string TextTypeAmbiguous = "text_type_ambiguous";
        public const string PositionOutOfRange = "position_out_of_range";
        public const string LineZeroLength = "line_zero_length";
        public const string CutvecNotPerpendicular = "cutvec_not_perpendicular";
        public const string NameTaken = "name_taken";
        public const string ViewUnsupported = "view_unsupported";
        public const string TargetIsFamily = "target_is_family";
        public const string RevisionIssued = "revision_issued";
        public const string NoUnissuedRevision = "no_unissued_revision";
        public const string RevisionNotFound = "revision_not_found";
        public const string RevisionAmbiguous = "revision_ambiguous";
        public const string ReferenceUnresolvable = "reference_unresolvable";
        public const string ReferenceKindUnsupported = "reference_kind_unsupported";
        public const string ReferencesNotParallel = "references_not_parallel";
        public const string TooFewReferences = "too_few_references";
        public const string SymbolNotViewBased = "symbol_not_view_based";
        /// <summary>
        /// pending_confirmation and confirm_expired above are separate codes; neither replaces the
        /// other.
        /// </summary>
        public const string PendingConfirmation = "pending_confirmation";
        public const string ActiveDesignOption = "active_design_option";
        public const string AutonomousLimitReached = "autonomous_limit_reached";
        public const string AutonomousNeedsPerson = "autonomous_needs_person";
        public const string OpenFailed = "open_failed";
        public const string DocumentOpenInBackground = "document_open_in_background";
        /// <summary>
        /// Both bundled_family_ codes differ from family_unreadable and from the family_ values in
        /// BatchFailureCodes.
        /// </summary>
        public const string BundledFamilyUnknown = "bundled_family_unknown";
        public const string BundledFamilyUnavailable = "bundled_family_unavailable";
        public const string MemberNotAssemblable = "member_not_assemblable";
        public const string MemberInAssembly = "member_in_assembly";
        public const string NamingCategoryInvalid = "naming_category_invalid";
        public const string AssemblyNotFound = "assembly_not_found";
        public const string AssemblyHasSheet = "assembly_has_sheet";
        public const string AssemblyViewsUnavailable = "assembly_views_unavailable";
        public const string NoTitleblockLoaded = "no_titleblock_loaded";
    }
}
