namespace Metla.Core;

/// <summary>Оценка находки; порядок важен: фильтры сравнивают Risk >= порог.</summary>
public enum Risk { Unknown, Ok, Info, Suspicious, Danger }

/// <summary>Результат проверки цифровой подписи файла.</summary>
public enum SignatureState { Valid, ValidSigned, CatalogValid, Invalid, InvalidSigned, Unsigned, UnknownSigner, Untrusted, Expired }
