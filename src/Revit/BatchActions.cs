namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Accepted-scope batch actions.
    /// </summary>
    internal static class BatchActions
    {
        /// <summary>
        /// Values are the constant names in lower snake case; internal, so only this assembly
        /// compares against them.
        /// </summary>
        internal const string PlaceFramingInHost = "place_framing_in_host";
        internal const string PlaceInsulationBatt = "place_insulation_batt";
        internal const string PlaceWallLayer = "place_wall_layer";
        internal const string PlaceWallLayerOutline = "place_wall_layer_outline";
        internal const string DivideWallLayer = "divide_wall_layer";
        internal const string CreateWallParts = "create_wall_parts";
        internal const string OffsetPartFace = "offset_part_face";
    }

    /// <summary>
    /// Failed-item failure vocabulary.
    /// </summary>
    internal static class BatchFailureCodes
    {
        /// <summary>
        /// Kept apart from RefusalCodes: duplicate_sync_id, parameter_not_found and host_not_found
        /// have no equal string there.
        /// </summary>
        internal const string FamilyDeclined = "family_declined";

        internal const string PlacementNotVerified = "placement_not_verified";

        internal const string LevelMoved = "level_moved";
        internal const string ParameterNotFound = "parameter_not_found";
        internal const string InvalidGeometry = "invalid_geometry";
        internal const string MaterialNotFound = "material_not_found";
        internal const string LayerMismatch = "layer_mismatch";
        internal const string PartsMatchFailed = "parts_match_failed";
        internal const string DuplicateSyncId = "duplicate_sync_id";
        internal const string PartNotFound = "part_not_found";
        internal const string DivisionEditedByUser = "division_edited_by_user";
        internal const string HostNotFound = "host_not_found";
        internal const string HostWrongType = "host_wrong_type";
        internal const string NoStructuralCore = "no_structural_core";
        internal const string HostNotUsable = "host_not_usable";
        internal const string HostNotStraight = "host_not_straight";
        internal const string FramingPlaneOutsideHost = "framing_plane_outside_host";
        internal const string OrientationDegenerate = "orientation_degenerate";
        internal const string FamilyConflict = "family_conflict";
        internal const string FamilyNotLoaded = "family_not_loaded";
        internal const string TypeParametersDrifted = "type_parameters_drifted";
        internal const string EngineeredSeedMissing = "engineered_seed_missing";
        internal const string PluginTransactionBug = "plugin_transaction_bug";
        internal const string ElementInvalid = "element_invalid";
        /// <summary>
        /// transaction_rolled_back is not FailureCodes.WriteRolledBack, whose text is
        /// write_rolled_back; matching one misses the other.
        /// </summary>
        internal const string TransactionRolledBack = "transaction_rolled_back";
    }
}
