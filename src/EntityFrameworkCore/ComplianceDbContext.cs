/*
 * EF Core context for the compliance data and the ABP identity tables. OnModelCreating maps the
 * work item hierarchy to one table split by a discriminator and declares the relationships that
 * the conventions cannot infer. It then walks every entity type gathered so far to make non-key
 * strings nullable and to give single string keys a generated value. Only after that does it hand
 * over to the ABP base.
 */
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.EntityFrameworkCore;
using Abp.Organizations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.Workflows;
using System.Linq;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    public class ComplianceDbContext : AbpDbContext
    {
        /// <summary>
        /// The options come from the container; HostModule registers the SQLite options used here.
        /// </summary>
        public ComplianceDbContext(DbContextOptions<ComplianceDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// The tenant a context made for one caller is bound to.
        /// </summary>
        public int? TenantId { get; set; }

        public DbSet<RoControl> RoControls { get; set; }
        public DbSet<RoControlInst> RoControlInst { get; set; }
        public DbSet<RoParameter> RoParameters { get; set; }
        public DbSet<RoRiskMap> RoRiskMaps { get; set; }
        public DbSet<RoRelationControlRisk> RoRelationControlRisks { get; set; }
        public DbSet<RoRiskMapNodeTypification> RoRiskMapNodeTypifications { get; set; }
        public DbSet<RoRiskTaxonomyAvatar> RoRiskDomainAvatars { get; set; }
        public DbSet<RoWorkItem> Actividades { get; set; }
        /// <summary>
        /// RoControlEjecuciones, RoRiskMapEvaluations and RoPlanesDeAccion read the same table as
        /// Actividades, each filtered to its own discriminator value.
        /// </summary>
        public DbSet<RoControlEjecucion> RoControlEjecuciones { get; set; }
        public DbSet<RoRiskMapEvaluation> RoRiskMapEvaluations { get; set; }
        public DbSet<RoPlanDeAccion> RoPlanesDeAccion { get; set; }
        public DbSet<RoClobData> RoClobData { get; set; }
        public DbSet<RoCodeCounter> RoCodeCounters { get; set; }
        public DbSet<RoRiskEvent> RoRiskEvents { get; set; }
        public DbSet<CoreDocumentFile> CoreDocumentFiles { get; set; }
        public DbSet<Partner> Partners { get; set; }
        public DbSet<RoTutela> RoProcessTutelas { get; set; }
        public DbSet<RoQueja> RoProcessQuejas { get; set; }
        public DbSet<RoPlanActivityHistory> RoPlanActivityHistories { get; set; }
        public DbSet<RoPlanTreatmentDetail> RoPlanTreatmentDetails { get; set; }
        public DbSet<WorkflowDefinition> WorkflowDefinitions { get; set; }
        public DbSet<WorkflowInstance> WorkflowInstances { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<OrganizationUnit> OrganizationUnits { get; set; }
        public DbSet<UserOrganizationUnit> UserOrganizationUnits { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<Setting> Settings { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Every type in the hierarchy is stored in the one work item table, told apart by
            // TypeDiscriminator, which holds the class name. Renaming a class changes the value it
            // writes, and older rows with the previous name no longer map to it.
            // RoEjecucionRegistrada has no DbSet and enters the model only here.
            modelBuilder.Entity<RoWorkItem>().HasDiscriminator(w => w.TypeDiscriminator)
                .HasValue<RoWorkItem>(nameof(RoWorkItem))
                .HasValue<RoControlEjecucion>(nameof(RoControlEjecucion))
                .HasValue<RoEjecucionRegistrada>(nameof(RoEjecucionRegistrada))
                .HasValue<RoRiskMapEvaluation>(nameof(RoRiskMapEvaluation))
                .HasValue<RoPlanDeAccion>(nameof(RoPlanDeAccion));

            modelBuilder.Entity<RoControl>().HasMany(c => c.Organizaciones).WithOne(i => i.RoControl).HasForeignKey(i => i.RoControlId);
            // WithMany() with no argument declares the relationship from one side only, so the
            // other type gets no collection. The same holds for the other WithMany() calls below.
            modelBuilder.Entity<RoControl>().HasOne(c => c.EjecucionActiva).WithMany().HasForeignKey(c => c.EjecucionActivaId);
            modelBuilder.Entity<RoControlEjecucion>().HasMany(e => e.Organizaciones).WithOne().HasForeignKey(i => i.RoControlEjecucionId);
            modelBuilder.Entity<RoControlEjecucion>().HasOne(e => e.RiskEvaluation).WithMany().HasForeignKey(e => e.RiskEvaluationId);
            modelBuilder.Entity<RoRiskMapEvaluation>().HasOne(e => e.Activity).WithMany().HasForeignKey(e => e.ActivityId);
            modelBuilder.Entity<RoPlanDeAccion>().HasOne(p => p.Evaluacion).WithMany().HasForeignKey(p => p.RiskMapEvalId);

            var riskMap = modelBuilder.Entity<RoRiskMap>();
            // A node points to a DomNode and to its parent in the same table. Children are found
            // by querying ParentId, as RoShared.GetRiskMapSubtree does.
            riskMap.HasOne(n => n.DomNode).WithMany().HasForeignKey(n => n.DomNodeId);
            riskMap.HasOne(n => n.Parent).WithMany().HasForeignKey(n => n.ParentId);
            riskMap.HasMany(n => n.Evaluations).WithOne(e => e.Node).HasForeignKey(e => e.NodeId);
            // The four evaluation pointers are separate foreign keys to single evaluation rows,
            // apart from the Evaluations collection linked by NodeId.
            riskMap.HasOne(n => n.PriorEvaluation).WithMany().HasForeignKey(n => n.PriorEvaluationId);
            riskMap.HasOne(n => n.PostEvaluation).WithMany().HasForeignKey(n => n.PostEvaluationId);
            riskMap.HasOne(n => n.ResEvaluation).WithMany().HasForeignKey(n => n.ResEvaluationId);
            riskMap.HasOne(n => n.CurrentEvaluation).WithMany().HasForeignKey(n => n.CurrentEvaluationId);
            // Avatars and history rows both point at the node through RelatedObjectId.
            riskMap.HasMany(n => n.TaxonomyAvatars).WithOne().HasForeignKey(a => a.RelatedObjectId);
            riskMap.HasMany(n => n.ModificationsHistory).WithOne().HasForeignKey(a => a.RelatedObjectId);
            riskMap.HasMany(n => n.RiskMapNodeTypifications).WithOne().HasForeignKey(t => t.RiskMapId);
            // Control relations reach the node through their RiskId column.
            riskMap.HasMany(n => n.ProcessControls).WithOne().HasForeignKey(r => r.RiskId);

            // Strings other than keys may be null, whatever their nullable annotation says.
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetDeclaredProperties()).Where(p => p.ClrType == typeof(string) && !p.IsKey()).ToList())
                property.IsNullable = true;

            // String keys get a new Guid string when an entity is added without one.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => t.BaseType == null).ToList())
            {
                // Only root types are visited because derived types share their root's key.
                // Composite keys and non-string keys are left to the default conventions.
                var key = entityType.FindPrimaryKey();
                if (key?.Properties.Count == 1 && key.Properties[0].ClrType == typeof(string))
                    modelBuilder.Entity(entityType.ClrType).Property(key.Properties[0].Name).HasValueGenerator<StringValueGenerator>().ValueGeneratedOnAdd();
            }

            // The ABP base configuration is applied after all of the custom mapping above.
            base.OnModelCreating(modelBuilder);
        }
    }
}
