/*
 * Plain data holder for a supplier's identity, certificates, contract and invoice references, with
 * no logic of its own.
 */
namespace RenviRio
{
    /// <summary>
    /// Every property is public and writable, and the string properties stay null until they are
    /// set.
    /// </summary>
    public class Supplier
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Bin { get; set; }
        public string Address { get; set; }
        public string QualityCertificate { get; set; }
        public string ComplianceCertificate { get; set; }
        public string ContractNumber { get; set; }
        public string Invoice { get; set; }
        public string TaxInvoice { get; set; }
        public string SpecialConditions { get; set; }
        public string ImportSettings { get; set; }
    }
}
