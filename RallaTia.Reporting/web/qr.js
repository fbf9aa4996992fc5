/* Placeholder: the report page calls nothing from this file. */
