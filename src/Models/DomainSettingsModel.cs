/*
 * Carries per-domain settings as plain settable properties with no logic: optional default type
 * ids, an extra invoice email, optional lists of receiver and map-object-type ids, and a set of
 * boolean feature flags.
 */
using System;
using System.Collections.Generic;

namespace Obtalia.Map2Plan.FileUploader.Models;

public class DomainSettingsModel
{
    public Guid? DefaultMapObjectTypeId { get; set; }
    public Guid? DefaultProjectTypeId { get; set; }
    public string? AdditionalInvoiceReceiverEmail { get; set; }
    public IEnumerable<Guid>? ProjectRequestReceivers { get; set; }
    public IEnumerable<Guid>? AvailableMapObjectTypes { get; set; }
    public bool FlightLogsEditable { get; set; }
    public bool Searchable { get; set; }
    public bool ProjectRequestsAsEmail { get; set; }
    public bool ShowReferenceProjects { get; set; }
    public bool DataProtectionAi { get; set; }
    public bool OrderFilesByType { get; set; }
    public bool AutomaticFileProjectAssignment { get; set; }
}
