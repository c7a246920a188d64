/*
 * Validates a ChangeLanguage request with one rule on SessionId and one on Language. As shown,
 * both predicates accept every value, so the only failure this validator can report is "Language
 * cannot be empty".
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ChangeLanguageValidator : AbstractValidator<ChangeLanguage>, ISpecification<ChangeLanguage>
    {
        private readonly IKeyStore keyStore;

        public ChangeLanguageValidator(IKeyStore keyStore)
        {
            this.keyStore = keyStore;

            // This rule has no NotNull step, so a null SessionId is passed straight to
            // BeAValidSession.
            RuleFor(cl => cl.SessionId).Must(BeAValidSession).WithMessage("Session is invalid");

            RuleFor(cl => cl.Language).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty()
                .WithMessage("Language cannot be empty")
                .Must(BeAValidLanguage).WithMessage("Language not supported");
        }

        private bool BeAValidSession(string sessionId)
        {
            return true;
        }

        private bool BeAValidLanguage(string language)
        {
            return true;
        }

        public ValidationResult IsSatisfiedBy(ChangeLanguage entity)
        {
            return Validate(entity);
        }
    }
}
